using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Taltenor.Media.Interop;
using WinRT;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Base for <b>stock Direct2D effects</b>, handed to composition through a native
/// <c>IGraphicsEffectD2D1Interop</c> tear-off: the effect CLSID (<see cref="EffectId"/>),
/// its property values in index order (<see cref="Properties"/>), its input
/// <see cref="Sources"/>, and the named properties that can be animated
/// (<see cref="Animatable"/>).
/// </summary>
public abstract partial class D2DEffect : Windows.Graphics.Effects.IGraphicsEffect, Windows.Graphics.Effects.IGraphicsEffectSource, ICustomQueryInterface
{
    /// <summary>
    /// A null name is stored as empty, so Name is never null.
    /// </summary>
    public string Name { get => _name; set => _name = value ?? ""; }
    private string _name = "";

    /// <summary>The IID of <c>IGraphicsEffectD2D1Interop</c>: 2FC57384-A068-44D7-A331-30982FCF7177.</summary>
    internal static readonly Guid IidInterop = new("2FC57384-A068-44D7-A331-30982FCF7177");

    /// <summary>
    /// The CLSID of the stock Direct2D effect that composition creates.
    /// </summary>
    protected internal abstract Guid EffectId { get; }
    /// <summary>
    /// The values in the effect's property index order; each one is boxed as a WinRT property
    /// value. The subclasses build a new array on every read.
    /// </summary>
    protected internal abstract object[] Properties { get; }
    protected internal abstract Windows.Graphics.Effects.IGraphicsEffectSource[] Sources { get; }
    /// <summary>
    /// Maps an animatable property name, matched case-insensitively, to its property index. Empty
    /// by default, so nothing is animatable.
    /// </summary>
    protected internal virtual IReadOnlyDictionary<string, uint> Animatable { get; } = new Dictionary<string, uint>();

    public CustomQueryInterfaceResult GetInterface(ref Guid iid, out nint ppv)
    {
        // Each query for the interop IID makes a new tear-off, and the reference goes to the
        // caller. Other IIDs fall through to the default WinRT handling.
        if (iid == IidInterop)
        {
            ppv = D2D1InteropTearOff.Create(this);
            return CustomQueryInterfaceResult.Handled;
        }
        ppv = 0;
        return CustomQueryInterfaceResult.NotHandled;
    }
}

/// <summary>Stock <c>GaussianBlur</c> (Effect.GaussianBlur, 1FEB6D69-…): StandardDeviation (float) + Optimization (0 speed /1 balanced /2 quality) + BorderMode (0 soft/1 hard); animatable BlurAmount = 0.</summary>
[WinRTRuntimeClassName("Windows.Graphics.Effects.IGraphicsEffect")]
public sealed partial class GaussianBlurEffect : D2DEffect
{
    public required Windows.Graphics.Effects.IGraphicsEffectSource Source { get; set; }
    public float StandardDeviation { get; set; } = 3f;
    public uint Optimization { get; set; } = 1;
    public uint BorderMode { get; set; } = 0;

    protected internal override Guid EffectId => new("1FEB6D69-2FE6-4AC9-8C58-1D7F93E7A6A5");
    /// <summary>
    /// Index 0 StandardDeviation, 1 Optimization, 2 BorderMode. The enum values are uint to match
    /// the width Direct2D expects.
    /// </summary>
    protected internal override object[] Properties => [StandardDeviation, Optimization, BorderMode];
    protected internal override Windows.Graphics.Effects.IGraphicsEffectSource[] Sources => [Source];
    protected internal override IReadOnlyDictionary<string, uint> Animatable { get; } = new Dictionary<string, uint>
    {
        ["BlurAmount"] = 0,
    };
}

/// <summary>Stock <c>ColorMatrix</c> (Effect.ColorMatrix, 921F03D6-…): a 5×4 row-major float matrix + AlphaMode (1 Premultiplied/2 Straight) + ClampOutput BOOL.</summary>
[WinRTRuntimeClassName("Windows.Graphics.Effects.IGraphicsEffect")]
public sealed partial class ColorMatrixEffect : D2DEffect
{
    public required Windows.Graphics.Effects.IGraphicsEffectSource Source { get; set; }
    /// <summary>
    /// Twenty floats: four rows scale R, G, B, A, and the fifth row is added as an offset. The
    /// identity here returns the input unchanged.
    /// </summary>
    public float[] Matrix { get; set; } = // identity
    [
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0,
        0, 0, 0, 1,
        0, 0, 0, 0,
    ];
    public uint AlphaMode { get; set; } = 1; // premultiplied: the matrix works on the straight colour
    public bool ClampOutput { get; set; } = true;

    protected internal override Guid EffectId => new("921F03D6-641C-47DF-852D-B4BB6153AE11");
    protected internal override object[] Properties => [Matrix, AlphaMode, ClampOutput];
    protected internal override Windows.Graphics.Effects.IGraphicsEffectSource[] Sources => [Source];
}

/// <summary>Stock <c>Border</c> (Effect.Border, 2A2D49C0-…): EdgeModeX/EdgeModeY (0 Clamp/1 Wrap/2 Mirror).</summary>
[WinRTRuntimeClassName("Windows.Graphics.Effects.IGraphicsEffect")]
public sealed partial class BorderEffect : D2DEffect
{
    public required Windows.Graphics.Effects.IGraphicsEffectSource Source { get; set; }
    public uint EdgeModeX { get; set; } = 0;
    public uint EdgeModeY { get; set; } = 0;

    protected internal override Guid EffectId => new("2A2D49C0-4ACF-43C7-8C6A-7C4A27874D27");
    /// <summary>
    /// Index 0 is the X edge mode, 1 the Y edge mode.
    /// </summary>
    protected internal override object[] Properties => [EdgeModeX, EdgeModeY];
    protected internal override Windows.Graphics.Effects.IGraphicsEffectSource[] Sources => [Source];
}
