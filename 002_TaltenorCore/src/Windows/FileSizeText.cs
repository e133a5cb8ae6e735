using System.Globalization;

namespace Taltenor.Core.Windows;

/// <summary>
/// A file's size as the system's file byte counts read: decimal units (1000 bytes to a kilobyte),
/// bytes below a kilobyte, whole kilobytes, megabytes to one decimal and gigabytes to two, with the
/// language's own unit names and decimal separator.
/// </summary>
public static class FileSizeText
{
    public static string String(long bytes, CultureInfo culture)
    {
        // Languages not listed fall back to the English unit names.
        var (byteUnit, kb, mb, gb) = culture.TwoLetterISOLanguageName switch
        {
            "ru" => ("байт", "КБ", "МБ", "ГБ"),
            "fr" => ("octets", "ko", "Mo", "Go"),
            "de" => ("Byte", "KB", "MB", "GB"),
            "it" => ("byte", "KB", "MB", "GB"),
            _ => ("bytes", "KB", "MB", "GB"),
        };
        // Negative sizes read as 0 bytes.
        if (bytes < 1000)
            return Math.Max(0, bytes).ToString(culture) + " " + byteUnit;
        // Cut at 999,500 so nothing rounds to "1000 KB": 999,500 bytes is 0.9995 MB and reads "1
        // MB".
        if (bytes < 999_500)
            return Math.Round(bytes / 1e3, MidpointRounding.AwayFromZero).ToString("0", culture) + " " + kb;
        // Likewise 999,950,000 bytes rounds to "1 GB" rather than "1000 MB".
        if (bytes < 999_950_000)
            return Math.Round(bytes / 1e6, 1, MidpointRounding.AwayFromZero).ToString("0.#", culture) + " " + mb;
        return Math.Round(bytes / 1e9, 2, MidpointRounding.AwayFromZero).ToString("0.##", culture) + " " + gb;
    }
}
