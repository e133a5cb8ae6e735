using System.Globalization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

/// <summary>
/// Date and time display shared by the meeting cells, detail and editor, and their parsing. Port
/// of iOS <c>MeetingTime.swift</c>.
/// </summary>
public static class MeetingTime
{
    /// <summary>
    /// English renders 24 hour dates in day month order, so it is pinned to en-GB to keep the
    /// layout consistent with the rest of the app. Other languages are used as they are.
    /// </summary>
    public static CultureInfo Locale(CultureInfo language)
        => language.TwoLetterISOLanguageName == "en"
            ? CultureInfo.GetCultureInfo("en-GB")
            : language;

    /// <summary>
    /// Projects an instant onto the wall clock it happens on in <paramref name="zone"/>, falling
    /// back to the machine's own zone when no meeting zone is known.
    /// </summary>
    private static DateTime Local(DateTimeOffset date, TimeZoneInfo? zone)
        => TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local).DateTime;

    /// <summary>
    /// iOS <c>MeetingTime.tile</c>: the tile's three letters are the front of the localized month
    /// name in its stand-alone form (`MMM`). The letters are taken as grapheme clusters so that a
    /// combined character is never cut in two.
    /// </summary>
    public static (string Month, string Day) Tile(DateTimeOffset date, CultureInfo locale, TimeZoneInfo? zone = null)
    {
        var local = Local(date, zone);
        // Dots are stripped before counting, so an abbreviated month never spends one of its three
        // letters on a period.
        var full = AppleDates.StandaloneMonth(local, Locale(locale)).Replace(".", "");
        var split = StringInfo.GetTextElementEnumerator(full);
        var end = 0;
        // end is the char offset after the third text element; a shorter name is taken whole.
        for (var i = 0; i < 3 && split.MoveNext(); i++)
            end = split.ElementIndex + ((string)split.Current).Length;
        // The letters are uppercased with the caller's locale, not the pinned one; the day is
        // always two digits, 7 becoming 07.
        return (locale.TextInfo.ToUpper(full[..end]), local.Day.ToString("00", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// locale is unused: the time is always 24 hour with invariant digits, such as 09:05.
    /// </summary>
    public static string Time(DateTimeOffset date, CultureInfo locale, TimeZoneInfo? zone = null)
        => Local(date, zone).ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string Row(DateTimeOffset date, CultureInfo locale, TimeZoneInfo? zone = null)
        => $"{AppleDates.StandaloneWeekday(Local(date, zone), Locale(locale))}, {Time(date, locale, zone)}";

    public static string Card(DateTimeOffset date, CultureInfo locale, TimeZoneInfo? zone = null)
        => $"{AppleDates.WeekdayDayAndMonth(Local(date, zone), Locale(locale))}, {Time(date, locale, zone)}";

    /// <summary>
    /// The date row of the editor: weekday, day, month and year.
    /// </summary>
    public static string DateField(DateTimeOffset date, CultureInfo locale, TimeZoneInfo? zone = null)
        => AppleDates.WeekdayDayMonthAndYear(Local(date, zone), Locale(locale));

    /// <summary>
    /// The city shown after the name in a meeting's start label: the last path component of its
    /// IANA id with underscores as spaces (`America/Mexico_City` reads as `Mexico City`), falling
    /// back to the zone's own id.
    /// </summary>
    public static string City(TimeZoneInfo? zone = null)
    {
        var iana = IanaId(zone ?? TimeZoneInfo.Local);
        // Empty parts are skipped so a trailing slash still yields a name; with none, the whole id
        // is kept.
        var leaf = iana.Split('/').LastOrDefault(part => part.Length > 0) ?? iana;
        return leaf.Replace('_', ' ');
    }

    /// <summary>
    /// Normalizes a time zone id to its canonical IANA form. A zone that already carries an IANA
    /// id returns it untouched; a Windows id is converted, and kept as it is when no IANA id
    /// matches.
    /// </summary>
    public static string IanaId(TimeZoneInfo zone)
    {
        if (zone.HasIanaId) return zone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }

    /// <summary>
    /// Reads a typed time. Accepts `14:30`, `14.30`, `14h30`, `9 05`, `1430`, `905` and a bare
    /// hour such as `9`. Anything out of range or otherwise unreadable is null while typing.
    /// </summary>
    public static (int Hour, int Minute)? ParseTyped(string raw)
    {
        // Every separator becomes a colon, so 14h30 reads 14:30. Only lowercase h is mapped, and a
        // doubled space gives two colons, which neither branch accepts.
        var norm = SwiftText.TrimmingWhitespaces(raw)
            .Replace(".", ":")
            .Replace(" ", ":")
            .Replace("h", ":");
        int hour, minute;
        if (norm.Split(':') is [var sep1, var sep2] && SwiftInt(sep1) is { } h && SwiftInt(sep2) is { } m
            && sep1.Length <= 2 && sep2.Length <= 2)
        {
            hour = h;
            minute = m;
        }
        else if (norm.Split(':') is [var digits] && digits.Length <= 4 && digits.All(char.IsNumber)
            && SwiftInt(digits) is { } raw4)
        {
            (hour, minute) = digits.Length <= 2 ? (raw4, 0) : (raw4 / 100, raw4 % 100);
        }
        else
        {
            return null;
        }
        return hour is < 0 or > 23 || minute is < 0 or > 59 ? null : (hour, minute);
    }

    /// <summary>
    /// An empty part is null rather than 0, so 14: is unreadable.
    /// </summary>
    private static int? SwiftInt(string text)
        => text.Length > 0 && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    public static string Hhmm(int hour, int minute)
        => string.Create(CultureInfo.InvariantCulture, $"{hour:00}:{minute:00}");
}
