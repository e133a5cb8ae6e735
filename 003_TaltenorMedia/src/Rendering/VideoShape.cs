using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

/// <summary>
/// The shapes a video is drawn in: a circle or a box.
/// </summary>
public enum VideoShape
{
    /// <summary>A circle.</summary>
    Circle,

    /// <summary>A box.</summary>
    Box,
}

/// <summary>
/// Matches D3D11_VIEWPORT: six floats in this order; depth usually spans MinDepth 0 to MaxDepth 1.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Viewport
{
    public float X;
    public float Y;
    public float Width;
    public float Height;
    public float MinDepth;
    public float MaxDepth;
}
