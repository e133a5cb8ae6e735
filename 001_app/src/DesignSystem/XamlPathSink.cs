using System.Collections.Generic;
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml.Media;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// An IPathSink over a XAML PathGeometry, so one DCS path track
/// draws in either backend.
/// A line to the current point is not added.
/// </summary>
public sealed class XamlPathSink : global::Taltenor.Core.DesignSystem.IPathSink
{
    /// <summary>
    /// Nonzero fill, so overlapping or nested figures stay filled whatever their winding counts.
    /// </summary>
    public PathGeometry Geometry { get; } = new() { FillRule = FillRule.Nonzero };

    PathFigure? _figure;

    /// <summary>
    /// The last endpoint, updated by lines and curves, so a zero-length line can be detected.
    /// </summary>
    CGPoint _current;

    /// <summary>A DCS path as a XAML geometry, for one-shot drawing: replays through
    /// the same sink the live layers use, so the two spell out one curve track.</summary>
    public static PathGeometry From(IReadOnlyList<PathCommand> commands)
    {
        var sink = new XamlPathSink();
        PathReplay.Replay(commands, sink);
        return sink.Geometry;
    }
    public void BeginFigure(CGPoint start) { _figure = new PathFigure { StartPoint = new global::Windows.Foundation.Point(start.X, start.Y), IsFilled = true }; Geometry.Figures.Add(_figure); _current = start; }
    /// <summary>
    /// A line within 0.001 of the current point adds nothing and is dropped. Any segment that
    /// arrives with no open figure is dropped too.
    /// </summary>
    public void AddLine(CGPoint to) { if (SamePoint(to, _current)) return; _figure?.Segments.Add(new LineSegment { Point = new global::Windows.Foundation.Point(to.X, to.Y) }); _current = to; }

    /// <summary>
    /// The coordinates are compared as floats, the precision the rendered geometry works at.
    /// </summary>
    static bool SamePoint(CGPoint a, CGPoint b) => System.Math.Abs((float)a.X - (float)b.X) < 0.001f && System.Math.Abs((float)a.Y - (float)b.Y) < 0.001f;

    public void AddBezier(CGPoint control1, CGPoint control2, CGPoint to) { _figure?.Segments.Add(new BezierSegment { Point1 = new global::Windows.Foundation.Point(control1.X, control1.Y), Point2 = new global::Windows.Foundation.Point(control2.X, control2.Y), Point3 = new global::Windows.Foundation.Point(to.X, to.Y) }); _current = to; }
    /// <summary>
    /// The figure is cleared, so segments after this call need a new BeginFigure.
    /// </summary>
    public void EndFigure(bool closed) { if (_figure is { } f) f.IsClosed = closed; _figure = null; }
}
