using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Lowers portable <see cref="PathCommand"/>s into a <see cref="CompositionPath"/> by
/// recording a copy-safe op stream (the in-sink can't cache the composition geometry —
/// see <see cref="D2DGeometrySource"/>). One <b>figure per contour</b>: D2D holds one
/// active figure per sink, so a path with several sub-paths must close each before
/// starting the next. Every lower arc command becomes an arc <i>segment</i>.
/// </summary>
public sealed class CompositionPathBuilder : IPathSink
{
    /// <summary>The recorded op kinds, replayed at draw time through a D2D path sink.</summary>
    internal enum OpKind { Begin, Line, Bezier, Quadratic, Arc, End }

    /// <summary>
    /// Field use depends on Kind. For Arc: X1/Y1 is the end point, X2/Y2 the radii, X3 the rotation
    /// in degrees, and Y3 is unused. Flags carries arc bits or, for End, the closed bit.
    /// </summary>
    internal readonly record struct Op(OpKind Kind, float X1 = 0f, float Y1 = 0f, float X2 = 0f, float Y2 = 0f, float X3 = 0f, float Y3 = 0f, uint Flags = 0);

    private readonly List<Op> _ops = new();

    /// <summary>Line segments ending closer than this to the current point are dropped.</summary>
    public const float SamePointTolerance = 0.001f;

    private bool _open;
    private (float X, float Y) _current;

    public PathFillRule FillRule { get; set; } = PathFillRule.NonZero;

    public bool IsEmpty => _ops.Count == 0;

    public void BeginFigure(CGPoint start)
    {
        // D2D allows only one active figure per sink, so an unfinished contour is ended open
        // before the next begins.
        if (_open) EndFigure(false); // a new contour starts a fresh figure
        _ops.Add(new Op(OpKind.Begin, (float)start.X, (float)start.Y));
        _open = true;
        _current = ((float)start.X, (float)start.Y);
    }

    public void AddLine(CGPoint to)
    {
        var p = (X: (float)to.X, Y: (float)to.Y);
        // Each axis is compared separately. From (10,10), a line to (10.0005,10) is dropped and
        // the current point stays put. Curves and arcs are never dropped.
        if (Math.Abs(p.X - _current.X) < SamePointTolerance && Math.Abs(p.Y - _current.Y) < SamePointTolerance) return;
        _ops.Add(new Op(OpKind.Line, p.X, p.Y));
        _current = p;
    }

    public void AddBezier(CGPoint control1, CGPoint control2, CGPoint to)
    {
        _ops.Add(new Op(OpKind.Bezier, (float)control1.X, (float)control1.Y, (float)control2.X, (float)control2.Y, (float)to.X, (float)to.Y));
        _current = ((float)to.X, (float)to.Y);
    }

    public void AddQuadratic(CGPoint control, CGPoint to)
    {
        _ops.Add(new Op(OpKind.Quadratic, (float)control.X, (float)control.Y, (float)to.X, (float)to.Y));
        _current = ((float)to.X, (float)to.Y);
    }

    public void AddArc(CGPoint to, double radiusX, double radiusY, double rotationDegrees, bool largeArc, bool sweep)
    {
        // Flags bit 0 is sweep and bit 1 is large arc. A large, sweeping arc gives 3.
        _ops.Add(new Op(OpKind.Arc, (float)to.X, (float)to.Y, (float)radiusX, (float)radiusY, (float)rotationDegrees, 0,
            (sweep ? 1u : 0u) | (largeArc ? 2u : 0u)));
        _current = ((float)to.X, (float)to.Y);
    }

    public void EndFigure(bool closed)
    {
        // Without an open figure this does nothing, so repeated calls add no extra End ops.
        if (!_open) return;
        _ops.Add(new Op(OpKind.End, Flags: closed ? 1u : 0u));
        _open = false;
    }

    /// <summary>Fluent build: feed a <see cref="PathCommand"/> sequence through
    /// <see cref="PathReplay"/> — the same lowering the other platforms run.</summary>
    public static CompositionPathBuilder From(IReadOnlyList<PathCommand> commands, PathFillRule rule = PathFillRule.NonZero)
    {
        var builder = new CompositionPathBuilder { FillRule = rule };
        PathReplay.Replay(commands, builder);
        return builder;
    }

    /// <summary>
    /// Materializes the recorded ops as a draw-time <see cref="CompositionPath"/> — one
    /// fresh geometry source per call.
    /// </summary>
    public CompositionPath ToCompositionPath()
    {
        if (_open) EndFigure(false); // commit the trailing figure
        // ToArray snapshots the ops, so anything recorded later doesn't change this path.
        var source = new D2DGeometrySource(_ops.ToArray(), FillRule);
        return new CompositionPath(source);
    }

    public CompositionPathGeometry ToGeometry(Compositor compositor) =>
        compositor.CreatePathGeometry(ToCompositionPath());
}
