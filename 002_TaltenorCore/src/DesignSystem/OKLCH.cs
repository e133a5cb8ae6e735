using System.Globalization;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Colours written in OKLCH, the space the design tokens are specified in (lightness 0–1, chroma,
/// hue in degrees), turned into the sRGB the shell paints with.
/// </summary>
public static class OKLCH
{
    /// <summary>The hues participants are coloured with, in the order they are handed out.</summary>
    public static IReadOnlyList<double> ParticipantHues { get; } = [290, 250, 200, 155, 130, 70, 28, 340];

    /// <summary>The participant hue at <paramref name="index"/>, wrapping around the list.</summary>
    public static double Hue(int index)
    {
        // The double modulo wraps negative indexes as well as large ones. With 8 hues, index 9
        // gives 1 (250) and index -1 gives ((-1 % 8) + 8) % 8 = 7 (340); a plain % would return -1
        // and throw.
        var count = ParticipantHues.Count;
        return ParticipantHues[((index % count) + count) % count];
    }

    /// <summary>The colour a participant of this hue draws with.</summary>
    public static TaltenorColor Stroke(double hue) => Color(0.70, 0.18, hue);

    /// <summary>
    /// The sRGB colour for OKLCH lightness <paramref name="l"/>, chroma <paramref name="c"/> and hue
    /// <paramref name="h"/> (degrees); a colour outside sRGB is clipped to it.
    /// </summary>
    public static TaltenorColor Color(double l, double c, double h)
    {
        // Hue is in degrees. a and b are the polar chroma and hue turned into OKLab's Cartesian
        // axes.
        var radians = h * Math.PI / 180;
        var a = c * Math.Cos(radians);
        var b = c * Math.Sin(radians);

        // OKLab to linear sRGB (Björn Ottosson's matrices).
        var l1 = Math.Pow(l + 0.3963377774 * a + 0.2158037573 * b, 3);
        var m1 = Math.Pow(l - 0.1055613458 * a - 0.0638541728 * b, 3);
        var s1 = Math.Pow(l - 0.0894841775 * a - 1.2914855480 * b, 3);

        // The cubes above undo OKLab's cube root and give linear LMS. These rows turn that into
        // linear sRGB, which can fall outside 0–1 for colours outside the gamut; Encode clips it.
        var red = Encode(4.0767416621 * l1 - 3.3077115913 * m1 + 0.2309699292 * s1);
        var green = Encode(-1.2684380046 * l1 + 2.6097574011 * m1 - 0.3413193965 * s1);
        var blue = Encode(-0.0041960863 * l1 - 0.7034186147 * m1 + 1.7076147010 * s1);

        // Hex is built from the same clipped, encoded channels that are stored, as two uppercase
        // digits each, so a channel of 1.0 becomes "FF".
        var hex = string.Create(CultureInfo.InvariantCulture, $"{Byte(red):X2}{Byte(green):X2}{Byte(blue):X2}");
        return new TaltenorColor(red, green, blue, hex);
    }

    /// <summary>Linear light to the sRGB transfer curve, clipped to 0–1.</summary>
    private static double Encode(double linear)
    {
        // Clamping comes before the curve. Out-of-gamut channels clip to 0 or 1, and Math.Pow
        // never sees a negative base, which would give NaN.
        var x = Math.Clamp(linear, 0, 1);
        return x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1 / 2.4) - 0.055;
    }

    /// <summary>
    /// Encode has already clamped to 0–1, so this stays within 0–255. Away-from-zero rounding turns
    /// 126.5 into 127, where the default to-even rounding gives 126.
    /// </summary>
    private static int Byte(double unit) => (int)Math.Round(unit * 255, MidpointRounding.AwayFromZero);
}
