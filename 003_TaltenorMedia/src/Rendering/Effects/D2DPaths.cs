/*
 * Keeps one lazily created Direct2D factory for the process and declares blittable structs that
 * mirror Direct2D's point and segment layouts. SharedFactory exposes the factory pointer, and the
 * structs give path-building code a native-compatible shape for lines, arcs, cubic and quadratic
 * Béziers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;
using Taltenor.Media.Interop;
using Taltenor.Media.Rendering;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Replays a <see cref="D2DGeometrySource"/>'s op stream into a fresh <c>ID2D1PathGeometry</c>.
/// </summary>
internal static partial class D2DPaths
{
    [DllImport("d2d1.dll", ExactSpelling = true)] private static extern unsafe int D2D1CreateFactory(int factoryType, Guid* riid, void* options, nint* factory);

    private static readonly Guid IidFactory = new("06152247-6f50-465a-9245-118bfd3b6007");
    /// <summary>
    /// Lazy&lt;T&gt; with its default thread-safety runs the factory call at most once, so every
    /// caller of SharedFactory receives the same native pointer.
    /// </summary>
    private static readonly unsafe Lazy<nint> s_factory = new(() =>
    {
        nint f = 0;
        var iid = IidFactory;
        ComCall.Check(D2D1CreateFactory(1, &iid, null, &f), "D2D1CreateFactory"); // D2D1_FACTORY_TYPE_MULTI_THREADED
        return f;
    });

    public static nint SharedFactory => s_factory.Value;

    [StructLayout(LayoutKind.Sequential)]
    private struct Point2F
    {
        public float X, Y;
        public Point2F(float x, float y) { X = x; Y = y; }
    }

    /// <summary>
    /// Sweep and Size are 32-bit ints so they match native enum fields. The builder's Arc op
    /// carries both as flag bits: 1 for sweep and 2 for large arc.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ArcSegment
    {
        public Point2F Point;
        public float Width, Height, Rotation;
        public int Sweep, Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BezierSegment
    {
        public Point2F P1, P2, P3;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QuadraticSegment
    {
        public Point2F P1, P2;
    }
}
