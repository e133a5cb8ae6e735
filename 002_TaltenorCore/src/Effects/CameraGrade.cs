namespace Taltenor.Core.Effects;

/// The 3x4 matrix that tints each pixel: (r, g, b) -> (R, G, B), each output a
/// weighted sum of the three inputs plus an offset. Brightness and contrast act
/// on R, G and B alike, saturation moves each channel toward the pixel's own
/// luminance, hue turns them together -- all of them linear, so they compose
/// into one matrix.
public readonly record struct ColorMatrix(
    double R0, double R1, double R2, double R3,
    double G0, double G1, double G2, double G3,
    double B0, double B1, double B2, double B3)
{
    /// Leaves every color unchanged.
    public static readonly ColorMatrix Identity = new(
        1, 0, 0, 0,
        0, 1, 0, 0,
        0, 0, 1, 0);

    /// <summary>
    /// This is exact equality of all twelve doubles, so a product that only rounds close to the
    /// identity does not count.
    /// </summary>
    public bool IsIdentity => this == Identity;

    /// The matrix of applying '<paramref name="next"/>' after '<c>this</c>':
    /// matrix multiplication, which is not commutative, so the order of the
    /// steps matters.
    public ColorMatrix Then(ColorMatrix next) => new(
        next.R0 * R0 + next.R1 * G0 + next.R2 * B0,
        next.R0 * R1 + next.R1 * G1 + next.R2 * B1,
        next.R0 * R2 + next.R1 * G2 + next.R2 * B2,
        next.R0 * R3 + next.R1 * G3 + next.R2 * B3 + next.R3,
        next.G0 * R0 + next.G1 * G0 + next.G2 * B0,
        next.G0 * R1 + next.G1 * G1 + next.G2 * B1,
        next.G0 * R2 + next.G1 * G2 + next.G2 * B2,
        next.G0 * R3 + next.G1 * G3 + next.G2 * B3 + next.G3,
        next.B0 * R0 + next.B1 * G0 + next.B2 * B0,
        next.B0 * R1 + next.B1 * G1 + next.B2 * B1,
        next.B0 * R2 + next.B1 * G2 + next.B2 * B2,
        next.B0 * R3 + next.B1 * G3 + next.B2 * B3 + next.B3);

    /// The pixel the filters would have produced: exactly, for saturation,
    /// contrast, brightness and hue. Sepia is what stays out, being a luminance
    /// looked up in a curve (see <see cref="CameraGradeMaths"/>).
    public (double R, double G, double B) Apply(double r, double g, double b) => (
        R0 * r + R1 * g + R2 * b + R3,
        G0 * r + G1 * g + G2 * b + G3,
        B0 * r + B1 * g + B2 * b + B3);

    /// The twelve numbers, row by row.
    public float[] Rows() => [
        (float)R0, (float)R1, (float)R2, (float)R3,
        (float)G0, (float)G1, (float)G2, (float)G3,
        (float)B0, (float)B1, (float)B2, (float)B3];
}

/// One grade after another, multiplied out: how much sepia to blend in, and
/// the matrix that runs after it.
public readonly record struct RenderedGrade(
    double Sepia,
    ColorMatrix Matrix)
{
    /// The grade that tints nothing: no sepia and the identity matrix.
    public bool IsIdentity => Sepia <= 0 && Matrix.IsIdentity;
}

/// Where a camera stamp's look lives, as values a color matrix and a sepia
/// curve apply per pixel.
public static class CameraGradeMaths
{
    /// The luminance weights the color controls and the hue rotation use.
    public const double LumaR = 0.2125;
    public const double LumaG = 0.7154;
    public const double LumaB = 0.0721;

    /// The luminance the sepia curve is read at.
    public const double SepiaLumaR = 0.2126;
    public const double SepiaLumaG = 0.7152;
    public const double SepiaLumaB = 0.0722;

    /// The color sepia produces from a luminance, tabulated over [0, 1];
    /// <see cref="Sepia"/> reads it at the square root of the luminance and
    /// interpolates linearly between the two nearest points.
    public static readonly IReadOnlyList<(float R, float G, float B)> SepiaCurve =
    [
        (0.00000f, 0.00000f, 0.00000f),
        (0.00389f, -0.00033f, -0.00053f),
        (0.01233f, 0.00198f, -0.00043f),
        (0.02481f, 0.00584f, -0.00023f),
        (0.03965f, 0.01128f, 0.00013f),
        (0.05566f, 0.01833f, 0.00073f),
        (0.07280f, 0.02705f, 0.00165f),
        (0.09216f, 0.03747f, 0.00302f),
        (0.11475f, 0.04966f, 0.00497f),
        (0.13837f, 0.06368f, 0.00767f),
        (0.16260f, 0.07959f, 0.01130f),
        (0.18799f, 0.09745f, 0.01605f),
        (0.21514f, 0.11735f, 0.02215f),
        (0.24391f, 0.13933f, 0.02984f),
        (0.27416f, 0.16345f, 0.03937f),
        (0.30577f, 0.18978f, 0.05102f),
        (0.33862f, 0.21836f, 0.06509f),
        (0.37262f, 0.24922f, 0.08189f),
        (0.40767f, 0.28240f, 0.10175f),
        (0.44372f, 0.31791f, 0.12502f),
        (0.48072f, 0.35577f, 0.15205f),
        (0.51864f, 0.39597f, 0.18323f),
        (0.55746f, 0.43849f, 0.21895f),
        (0.59720f, 0.48333f, 0.25961f),
        (0.63789f, 0.53046f, 0.30563f),
        (0.67955f, 0.57985f, 0.35744f),
        (0.72224f, 0.63148f, 0.41549f),
        (0.76598f, 0.68534f, 0.48022f),
        (0.81082f, 0.74142f, 0.55210f),
        (0.85676f, 0.79976f, 0.63159f),
        (0.90377f, 0.86039f, 0.71917f),
        (0.95178f, 0.92343f, 0.81533f),
        (1.00065f, 0.98903f, 0.92056f)
    ];

    /// The warm browns a luminance lands on: the curve is addressed at the
    /// square root of the clamped luminance, and the fractional part is
    /// linear interpolation between the two nearest tabulated outputs.
    public static (double R, double G, double B) Sepia(double luminance)
    {
        // With 33 points, positions run from 0 to 32. Luminance 0.25 gives sqrt(0.25) * 32 = 16,
        // which lands exactly on the seventeenth point.
        var position = Math.Sqrt(Math.Clamp(luminance, 0, 1)) * (SepiaCurve.Count - 1);
        // At luminance 1 the position is 32. Capping low at 31 keeps low + 1 in range and reads
        // the last point with fraction 1. This means the curve needs at least two points.
        var low = Math.Min((int)Math.Floor(position), SepiaCurve.Count - 2);
        var fraction = position - low;
        var start = SepiaCurve[low];
        var end = SepiaCurve[low + 1];
        return (start.R + fraction * (end.R - start.R),
                start.G + fraction * (end.G - start.G),
                start.B + fraction * (end.B - start.B));
    }

    /// colorControls' per-pixel rule -- (c - L) * saturation + L, then
    /// ((c - 0.5) * contrast + 0.5) + brightness -- expanded into R', G', B' as
    /// functions of r, g, b.
    public static ColorMatrix ColorControls(double saturation, double contrast, double brightness)
    {
        var scale = saturation;
        var gain = contrast;
        // Expanding gain * (c - 0.5) + 0.5 + brightness leaves gain times the saturated color,
        // plus this constant bias.
        var bias = 0.5 * (1 - gain) + brightness;
        var desaturation = 1 - scale;
        // Saturation 0 makes every row the luma weights times gain, which gives a gray. Saturation
        // 1 leaves gain on the diagonal and zeros elsewhere.
        return new ColorMatrix(
            gain * (scale + desaturation * LumaR), gain * desaturation * LumaG, gain * desaturation * LumaB, bias,
            gain * desaturation * LumaR, gain * (scale + desaturation * LumaG), gain * desaturation * LumaB, bias,
            gain * desaturation * LumaR, gain * desaturation * LumaG, gain * (scale + desaturation * LumaB), bias);
    }

    /// Rotating the RGB cube about the gray axis is a linear map: grays stay
    /// where they are, every other color turns by the angle.
    public static ColorMatrix HueAdjust(double angle)
    {
        // The angle is in radians.
        var cosine = Math.Cos(angle);
        var sine = Math.Sin(angle);
        // 0.7875, 0.9279 and 0.28459999999999996 are one minus LumaR, LumaB and LumaG, so at angle
        // 0 this matrix is the identity. Changing a Luma constant means changing these numbers
        // too.
        return new ColorMatrix(
            LumaR + cosine * 0.7875 - sine * LumaR, LumaG - cosine * LumaG - sine * LumaG, LumaB - cosine * LumaB + sine * 0.9279, 0,
            LumaR - cosine * LumaR + sine * 0.1404, LumaG + cosine * 0.28459999999999996 + sine * 0.1404, LumaB - cosine * LumaB - sine * 0.2846, 0,
            LumaR - cosine * LumaR - sine * 0.7875, LumaG - cosine * LumaG + sine * LumaG, LumaB + cosine * 0.9279 + sine * LumaB, 0);
    }

    /// One grade after another along the stamp's definition order: the last
    /// sepia step sets the sepia strength, the others multiply into the matrix.
    public static RenderedGrade Render(CameraFilters.Grade grade)
    {
        var sepia = 0d;
        var matrix = ColorMatrix.Identity;
        // Steps of any other type add nothing here.
        foreach (var step in CameraFilters.Apply(grade))
            switch (step)
            {
                // A later sepia step overwrites an earlier one, so only the last one counts.
                case CameraFilters.Step.SepiaTone s: sepia = s.Intensity; break;
                // Then keeps the definition order, so each color step applies after the ones
                // listed before it.
                case CameraFilters.Step.ColorControls c: matrix = matrix.Then(ColorControls(c.Saturation, c.Contrast, c.Brightness)); break;
                case CameraFilters.Step.HueAdjust h: matrix = matrix.Then(HueAdjust(h.Angle)); break;
            }

        // In Apply, sepia runs before the matrix even when its step came after a color step.
        return new RenderedGrade(sepia, matrix);
    }

    public static RenderedGrade Render(Preferences.CameraFilter filter, double time)
        => Render(CameraFilters.GradeFor(filter, time));

    /// The whole grade on one pixel: the sepia first, blended in at its
    /// strength, and then the matrix.
    public static (double R, double G, double B) Apply(RenderedGrade grade, double r, double g, double b)
    {
        if (grade.Sepia > 0)
        {
            // The luminance is taken with the sepia weights, from the pixel before any matrix
            // step.
            var sepia = Sepia(SepiaLumaR * r + SepiaLumaG * g + SepiaLumaB * b);
            // The strength is used as given. At 1 the pixel is replaced by the curve color, at 0.5
            // it goes halfway, and nothing clamps it to [0, 1].
            var strength = grade.Sepia;
            r += (sepia.R - r) * strength;
            g += (sepia.G - g) * strength;
            b += (sepia.B - b) * strength;
        }

        return grade.Matrix.Apply(r, g, b);
    }
}
