using System.Globalization;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Numbers as Swift's String(Double) writes them: "nan" and "inf" for the special values, exponent
/// notation with a signed two-digit exponent for nonzero magnitudes of 1e16 and above or below 1e-4,
/// otherwise positional, with a ".0" on integral results.
/// </summary>
public static class SwiftDescription
{
    public static string Of(double value)
    {
        // Checked first, because .NET's "R" text for these values differs from Swift's.
        if (double.IsNaN(value)) return "nan";
        if (double.IsPositiveInfinity(value)) return "inf";
        if (double.IsNegativeInfinity(value)) return "-inf";

        var magnitude = Math.Abs(value);
        string shortestRoundTrip;
        // Zero stays out of exponent form, so it reads "0.0".
        if (magnitude != 0 && (magnitude >= 1e16 || magnitude < 1e-4))
        {
            var scientific = value.ToString("R", CultureInfo.InvariantCulture);
            var separator = scientific.IndexOfAny(['E', 'e']);
            // If "R" wrote no exponent, its text is returned as is, without a ".0" suffix.
            if (separator < 0) return scientific;
            var mantissa = scientific[..separator];
            var exponent = int.Parse(scientific[(separator + 1)..], CultureInfo.InvariantCulture);
            // The exponent is padded to at least two digits with an explicit sign. For example,
            // "1.5E-07" becomes "1.5e-07" and "1E+16" becomes "1e+16".
            return $"{mantissa}e{(exponent < 0 ? "-" : "+")}{Math.Abs(exponent):00}";
        }
        shortestRoundTrip = value.ToString("R", CultureInfo.InvariantCulture);
        // "R" can still write an exponent for a value in this range. It is expanded so the output
        // stays positional.
        if (shortestRoundTrip.Contains('E'))
            shortestRoundTrip = Positional(shortestRoundTrip);
        return shortestRoundTrip.Contains('.')
            ? shortestRoundTrip
            : shortestRoundTrip + ".0";
    }

    private static string Positional(string scientific)
    {
        var separator = scientific.IndexOf('E');
        var exponent = int.Parse(scientific[(separator + 1)..], CultureInfo.InvariantCulture);
        var sign = scientific.StartsWith('-') ? "-" : "";
        var digits = scientific[sign.Length..separator].Replace(".", "");
        // The point is the number of integer digits. For example, "1.2345E+15" has digits "12345"
        // and a point of 16, so it pads to "1234500000000000".
        var point = 1 + exponent;
        if (digits.Length <= point) return sign + digits.PadRight(point, '0');
        return sign + digits[..point] + "." + digits[point..];
    }
}
