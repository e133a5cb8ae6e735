using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <summary>
/// The geometry of the picture's clip, kept apart from painting so it can
/// be checked with exact vertices.
/// </summary>
public static class PictureClip
{
    /// <summary>Line segments each curve is flattened into.</summary>
    public const int CurveSegments = 16;

    /// <summary>
    /// The clip outline in the rect's local space: a continuous rounded
    /// rectangle of <paramref name="size"/>, intersected with the rounded
    /// <paramref name="outer"/> rectangle when that one cuts into it.
    /// </summary>
    /// <returns>The outline as a polygon.</returns>
    public static IReadOnlyList<CGPoint> Outline(
        CGSize size, double radius, CGRect? outer = null, double outerRadius = 0)
    {
        // This is the unclipped outline at the origin. Only the first figure of the shape is used.
        IReadOnlyList<CGPoint> circle = Flatten(new SwatchShape(
            SwatchShapeKind.RoundedRectangle, size, radius, RoundedCornerStyle.Continuous)
            .Outline(new CGPoint(0, 0), MacRendering.Screen));
        // With no outer rectangle, or one whose corners stay clear of the size, the outline is
        // returned unclipped.
        if (outer is not { } ringFromThreeEdges ||
            Contains(ringFromThreeEdges, outerRadius, size)) return circle;
        IReadOnlyList<CGPoint> edge = Flatten(new SwatchShape(
            SwatchShapeKind.RoundedRectangle,
            new CGSize(ringFromThreeEdges.Width, ringFromThreeEdges.Height), outerRadius,
            RoundedCornerStyle.Continuous)
            .Outline(new CGPoint(ringFromThreeEdges.X, ringFromThreeEdges.Y), MacRendering.Screen));
        // The outer outline acts as the clipper, and Intersect requires the clipper to be convex.
        return Intersect(circle, edge);
    }

    /// <summary>
    /// Snaps both edges of an interval to the pixel grid independently:
    /// the start and the end are rounded one at a time, and their
    /// difference is the extent.
    /// </summary>
    /// <returns>The offset of the snapped start from <paramref name="start"/>, and the snapped width.</returns>
    public static (double Offset, double Width) PixelEdges(
        double start, double length, double scale)
    {
        // The 1e-9 nudge makes a value that lands just under .5 through float error round up.
        static double Round(double value, double c) =>
            // Half away from zero, not banker's rounding.
            Math.Floor(value * c + 0.5 + 1e-9) / c;
        // A non-positive scale or a NaN input leaves the interval unsnapped.
        if (scale <= 0 || double.IsNaN(start) || double.IsNaN(length))
            return (0, length);
        // Example: start 10.3, length 20.5 and scale 2 snap to 10.5 and 31, giving offset 0.2 and
        // width 20.5.
        double first = Round(start, scale), last = Round(start + length, scale);
        // A negative length yields width 0 rather than a negative extent.
        return (first - start, Math.Max(0, last - first));
    }

    /// <summary>True when the rounded outer rectangle covers the whole size, so clipping would change nothing.</summary>
    private static bool Contains(CGRect outer, double outerRadius, CGSize size) =>
        outer.X + outerRadius <= 0 && outer.Y + outerRadius <= 0 &&
        outer.X + outer.Width - outerRadius >= size.Width &&
        outer.Y + outer.Height - outerRadius >= size.Height;

    /// <summary>
    /// The command stream as one polygon: moves, lines and cubic curves,
    /// stopping at a close or at a second figure rather than joining it.
    /// </summary>
    public static IReadOnlyList<CGPoint> Flatten(IReadOnlyList<PathCommand> commands)
    {
        var poly = new List<CGPoint>();
        CGPoint pen = new(0, 0);
        foreach (PathCommand c in commands)
        {
            switch (c.Kind)
            {
            case PathCommandKind.Move:
                // A second Move ends the polygon, so later figures are dropped.
                if (poly.Count > 0) return poly;  // one figure
                pen = c.To;
                poly.Add(pen);
                break;
            case PathCommandKind.Line:
                pen = c.To;
                poly.Add(pen);
                break;
            case PathCommandKind.Curve:
                for (int i = 1; i <= CurveSegments; i++)
                {
                    // The cubic Bézier is sampled from t = 1/16 to t = 1. The t = 0 point is
                    // already in the polygon as the pen.
                    double t = i / (double)CurveSegments, u = 1 - t;
                    double x = u * u * u * pen.X + 3 * u * u * t * c.Control1.X +
                        3 * u * t * t * c.Control2.X + t * t * t * c.To.X;
                    double y = u * u * u * pen.Y + 3 * u * u * t * c.Control1.Y +
                        3 * u * t * t * c.Control2.Y + t * t * t * c.To.Y;
                    poly.Add(new CGPoint(x, y));
                }
                pen = c.To;
                break;
            case PathCommandKind.Close:
                // Close does not repeat the first point; the polygon is closed implicitly.
                return poly;
            }
        }
        return poly;
    }

    /// <summary>
    /// The intersection of a polygon with a convex clip polygon.
    /// </summary>
    /// <remarks>
    /// Sutherland-Hodgman, which is correct only for a convex clipper.
    /// </remarks>
    public static IReadOnlyList<CGPoint> Intersect(
        IReadOnlyList<CGPoint> subject, IReadOnlyList<CGPoint> clip)
    {
        var output = subject.ToList();
        // A clipper with fewer than three points leaves the subject unchanged.
        if (clip.Count < 3) return output;
        // The clipper's winding decides which side of each edge is inside.
        int sign = Math.Sign(SignedArea(clip));
        for (int c = 0; c < clip.Count && output.Count > 0; c++)
        {
            CGPoint a = clip[c], b = clip[(c + 1) % clip.Count];
            // A repeated vertex would give a zero-length edge with no inside side, so it is
            // skipped.
            if (a.X == b.X && a.Y == b.Y) continue;
            var input = output;
            output = [];
            for (int i = 0; i < input.Count; i++)
            {
                CGPoint p = input[i], q = input[(i + 1) % input.Count];
                // Points lying exactly on an edge count as inside.
                bool pIn = Side(a, b, p) * sign >= 0, qIn = Side(a, b, q) * sign >= 0;
                if (pIn) output.Add(p);
                if (pIn != qIn) output.Add(Crossing(a, b, p, q));
            }
        }
        return output;
    }

    private static double SignedArea(IReadOnlyList<CGPoint> polygon)
    {
        double s = 0;
        for (int i = 0; i < polygon.Count; i++)
        {
            CGPoint a = polygon[i], b = polygon[(i + 1) % polygon.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    private static double Side(CGPoint a, CGPoint b, CGPoint p) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static CGPoint Crossing(CGPoint a, CGPoint b, CGPoint p, CGPoint q)
    {
        double dp = Side(a, b, p), dq = Side(a, b, q);
        // pIn differs from qIn only when dp and dq lie on opposite sides, so the denominator is
        // never zero here.
        double t = dp / (dp - dq);
        return new CGPoint(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t);
    }
}
