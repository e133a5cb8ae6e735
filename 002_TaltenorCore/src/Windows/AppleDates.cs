using System.Globalization;
using System.Text.RegularExpressions;

namespace Taltenor.Core.Windows;

/// <summary>
/// Dates worded as the Apple date templates word them (<c>LLLL</c>, <c>cccc</c>,
/// <c>EEEEdMMMM</c>, <c>EEEEdMMMMy</c>), from the locale's own month and weekday names and its
/// long date pattern.
/// </summary>
public static partial class AppleDates
{
    /// <summary>The month's name on its own, not inside a date (nominative where the language declines it).</summary>
    public static string StandaloneMonth(DateTime date, CultureInfo locale) =>
        locale.DateTimeFormat.MonthNames[date.Month - 1];

    /// <summary>The weekday's name on its own.</summary>
    public static string StandaloneWeekday(DateTime date, CultureInfo locale) =>
        locale.DateTimeFormat.DayNames[(int)date.DayOfWeek];

    /// <summary>Weekday, day and month, in the locale's order: "Monday 5 January", "Montag, 5. Januar".</summary>
    public static string WeekdayDayAndMonth(DateTime date, CultureInfo locale)
    {
        // Drops the year and its attached literals, then any trailing comma and spaces: en-US
        // "dddd, MMMM d, yyyy" becomes "dddd, MMMM d".
        var pattern = YearPart().Replace(locale.DateTimeFormat.LongDatePattern, "").Trim().TrimEnd(',').Trim();
        // The trimmed pattern is applied as a custom format, so names and order still come from
        // the locale.
        return date.ToString(pattern, locale);
    }

    /// <summary>Weekday, day, month and year, the locale's long date: "Monday 5 January 2026".</summary>
    public static string WeekdayDayMonthAndYear(DateTime date, CultureInfo locale) =>
        date.ToString(locale.DateTimeFormat.LongDatePattern, locale);

    /// <summary>The year of a long date pattern with the words tied to it ("'de' yyyy", "yyyy 'г.'").</summary>
    [GeneratedRegex(@"[\s,]*('[^']*'\s*)?y+(\s*'[^']*'\.?)?")]
    private static partial Regex YearPart();
}
