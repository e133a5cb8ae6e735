/*
 * Eases animation progress along a cubic Bézier that runs from (0,0) to (1,1) with control points
 * (X1,Y1) and (X2,Y2). Progress treats time as the curve's x, solves for the curve parameter
 * giving that x, then reads y at that parameter. Newton's method is tried first, and bisection
 * over [0, 1] is the fallback.
 */
namespace Taltenor.Core.DesignSystem;

/// The cubic's value at a normalised time, solving the bezier for X and
/// sampling it for Y rather than interpolating time linearly.
public static class CubicTiming
{
    private const double Epsilon = 1e-9;

    public static double Progress(this CubicCurve curve, double time)
    {
        // Written as !(time > 0) so NaN as well as zero and negatives return 0.
        if (!(time > 0)) return 0;
        if (time >= 1) return 1;
        return SampleY(curve, SolveX(curve, time));
    }

    private static double SampleX(CubicCurve c, double s) => ((Ax(c) * s + Bx(c)) * s + Cx(c)) * s;

    private static double SampleY(CubicCurve c, double s) => ((Ay(c) * s + By(c)) * s + Cy(c)) * s;

    private static double SampleDerivativeX(CubicCurve c, double s)
        => (3 * Ax(c) * s + 2 * Bx(c)) * s + Cx(c);

    /// <summary>
    /// Polynomial coefficients of the Bézier with fixed end points; A + B + C equals 1 for each
    /// axis, so each sample reaches 1 at s = 1.
    /// </summary>
    private static double Cx(CubicCurve c) => 3 * c.X1;
    private static double Bx(CubicCurve c) => 3 * (c.X2 - c.X1) - Cx(c);
    private static double Ax(CubicCurve c) => 1 - Cx(c) - Bx(c);

    private static double Cy(CubicCurve c) => 3 * c.Y1;
    private static double By(CubicCurve c) => 3 * (c.Y2 - c.Y1) - Cy(c);
    private static double Ay(CubicCurve c) => 1 - Cy(c) - By(c);

    /// Newton's method from x first; bisection catches the cases where it
    /// lands flat.
    private static double SolveX(CubicCurve c, double x)
    {
        var t = x;
        for (var i = 0; i < 8; i++)
        {
            var error = SampleX(c, t) - x;
            if (Math.Abs(error) < Epsilon) return t;
            var slope = SampleDerivativeX(c, t);
            // A near-flat slope would throw the Newton step far off, so bisection takes over.
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }

        var lower = 0.0;
        var upper = 1.0;
        t = x;
        while (lower < upper)
        {
            var value = SampleX(c, t);
            if (Math.Abs(value - x) < Epsilon) return t;
            if (x > value) lower = t;
            else upper = t;
            var next = (upper - lower) / 2 + lower;
            // Stops once the midpoint no longer changes in floating point.
            if (next == t) return t;
            t = next;
        }
        return t;
    }
}
