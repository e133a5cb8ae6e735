/*
 * Turns a byte count into a short localized size label. Negative counts are treated as zero, and
 * zero becomes a spelled-out word. Counts under 1,024 are shown exactly, with the unit word from
 * Bytes. Larger counts are divided by 1,024 up to three times and printed through Number.
 */
using System.Globalization;

namespace Taltenor.Core.Windows;

public static class ReportFileSize
{
    private const string NoBreakSpace = " ";

    public static string String(long bytes, CultureInfo culture)
    {
        // The unit suffixes are picked by the two-letter language code. Only French and Russian
        // get their own suffixes.
        var value = Math.Max(0, bytes);
        var language = culture.TwoLetterISOLanguageName;
        var (kb, mb, gb) = language switch
        {
            "fr" => ("Ko", "Mo", "Go"),
            "ru" => ("КБ", "МБ", "ГБ"),
            _    => ("KB", "MB", "GB"),
        };

        if (value == 0)
        {
            return language switch
            {
                "de" => "Null KB",
                "fr" => "zéro Ko",
                "es" => "cero KB",
                "it" => "Zero KB",
                "ru" => "Ноль КБ",
                _    => "Zero KB",
            };
        }

        // Plain bytes keep the exact integer, and the unit word comes from Bytes.
        if (value < 1_024)
            return $"{value.ToString(culture)}{NoBreakSpace}{Bytes(language, value)}";

        // The unit is chosen from the unrounded value. So 1,048,575 bytes is 1023.999 KB, which
        // stays in KB and rounds to "1024 KB". Anything from 1,024 GB up stays in GB.
        var n = value / 1_024.0;
        if (n < 1_024) return $"{Number(n, 0, culture)}{NoBreakSpace}{kb}";
        n /= 1_024.0;
        if (n < 1_024) return $"{Number(n, 1, culture)}{NoBreakSpace}{mb}";
        n /= 1_024.0;
        return $"{Number(n, 2, culture)}{NoBreakSpace}{gb}";
    }

    private static string Bytes(string language, long value) => language switch
    {
        "de" => value == 1 ? "Byte" : "Bytes",
        "fr" => value == 1 ? "octet" : "octets",
        "es" => value == 1 ? "byte" : "bytes",
        "it" => "byte",
        "ru" => "байт",
        _    => value == 1 ? "byte" : "bytes",
    };

    private static string Number(double value, int decimals, CultureInfo culture)
    {
        var rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // A format such as "0.##" drops trailing zeros. For example, 1,536,000 bytes gives 1500
        // KB, then 1.4648 MB, which rounds to 1.5 and prints "1.5 MB".
        var format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return rounded.ToString(format, culture);
    }
}
