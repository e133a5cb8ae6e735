#nullable enable

using System;
using System.Globalization;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// How long ago a Figma preview was fetched, for its little age badge. Ports
/// <c>FigmaPreviewAge</c>.
///
/// Two things are deliberate:
/// * Under a minute reads as "just now", not "0 minutes".
/// * Every unit is spelled out, with the plural form the language needs.
/// </summary>
public static class FigmaPreviewAge
{
    /// <summary>The moments worth saying, smallest first.</summary>
    public enum Unit { Minute, Hour, Day, Month }

    /// <summary>
    /// The badge text, or <c>""</c> for a preview that was never fetched.
    /// <paramref name="now"/> is injected so the buckets are testable at
    /// exact boundaries instead of racing the wall clock.
    /// </summary>
    public static string Text(DateTimeOffset? date, DateTimeOffset now, Localization l)
    {
        // An entry with no date has nothing to age.
        if (date is not DateTimeOffset d)
            return "";

        // A clock that stepped backwards must not produce "in -3 minutes".
        var seconds = Math.Max(0, (now - d).TotalSeconds);
        // Below 60 s, Components would return (Minute, 0). This branch keeps "0 minutes" from
        // reaching the badge.
        if (seconds < 60)
            return l["chat.figma.justNow"];

        var (unit, count) = Components(seconds);
        return Ago(unit, count, l.Language);
    }

    /// <summary>
    /// Which unit an elapsed time belongs to and how many of it, rounding
    /// down, capping out at months.
    /// </summary>
    /// <remarks>
    /// Months stop here and simply grow, rather than handing off to years.
    /// </remarks>
    public static (Unit Unit, int Count) Components(double elapsedSeconds)
    {
        // Every step truncates. 7199 s is 119 minutes, which reads as 1 hour.
        var minutes = (int)(elapsedSeconds / 60);
        if (minutes < 60) return (Unit.Minute, minutes);

        var hours = minutes / 60;
        if (hours < 24) return (Unit.Hour, hours);

        var days = hours / 24;
        // Months are 30-day blocks with no year step. 45 days is 1 month, and 365 days is 12
        // months.
        return days < 30 ? (Unit.Day, days) : (Unit.Month, days / 30);
    }

    /// <summary>
    /// The spoken form of one bucket, with whatever plural shape the
    /// language actually has rather than a shared abbreviation.
    /// </summary>
    public static string Ago(Unit unit, int count, AppLanguage language)
    {
        // Invariant culture keeps the digits plain ASCII in every language.
        var number = count.ToString(CultureInfo.InvariantCulture);
        var one = count == 1;

        switch (language)
        {
            // After "vor" the plural is dative, hence "Tagen" and "Monaten".
            case AppLanguage.De:
                // "vor 1 Minute", "vor 5 Minuten".
                return "vor " + number + " " + unit switch
                {
                    Unit.Minute => one ? "Minute" : "Minuten",
                    Unit.Hour => one ? "Stunde" : "Stunden",
                    Unit.Day => one ? "Tag" : "Tagen",
                    _ => one ? "Monat" : "Monaten",
                };

            case AppLanguage.Ru:
                // Russian has three plural forms.
                return number + " " + unit switch
                {
                    Unit.Minute => Russian(count, "минуту", "минуты", "минут"),
                    Unit.Hour => Russian(count, "час", "часа", "часов"),
                    Unit.Day => Russian(count, "день", "дня", "дней"),
                    _ => Russian(count, "месяц", "месяца", "месяцев"),
                } + " назад";

            // Spanish puts "hace" before the number.
            case AppLanguage.Es:
                return "hace " + number + " " + unit switch
                {
                    Unit.Minute => one ? "minuto" : "minutos",
                    Unit.Hour => one ? "hora" : "horas",
                    Unit.Day => one ? "día" : "días",
                    _ => one ? "mes" : "meses",
                };

            // Italian puts "fa" after the unit.
            case AppLanguage.It:
                return number + " " + unit switch
                {
                    Unit.Minute => one ? "minuto" : "minuti",
                    Unit.Hour => one ? "ora" : "ore",
                    Unit.Day => one ? "giorno" : "giorni",
                    _ => one ? "mese" : "mesi",
                } + " fa";

            // French treats 0 as singular too, hence count <= 1 rather than count == 1.
            case AppLanguage.Fr:
                // "mois" is the same in the singular and the plural.
                return "il y a " + number + " " + unit switch
                {
                    Unit.Minute => count <= 1 ? "minute" : "minutes",
                    Unit.Hour => count <= 1 ? "heure" : "heures",
                    Unit.Day => count <= 1 ? "jour" : "jours",
                    _ => "mois",
                };

            // Any language without its own case falls back to English.
            default:
                return number + " " + unit switch
                {
                    Unit.Minute => one ? "minute" : "minutes",
                    Unit.Hour => one ? "hour" : "hours",
                    Unit.Day => one ? "day" : "days",
                    _ => one ? "month" : "months",
                } + " ago";
        }
    }

    /// <summary>
    /// The three-form Russian noun. 11 to 14 are "many" however their last
    /// digit looks: "11 минут", not "11 минуты".
    /// </summary>
    private static string Russian(int count, string one, string few, string many)
    {
        // Both the last two digits and the last digit are needed. 21 takes "one", 22 takes "few",
        // and 111 to 114 take "many".
        var tens = count % 100;
        var units = count % 10;

        if (units == 1 && tens != 11)
            return one;
        // The tens check sends 12 to 14 (and 112 to 114) to "many" despite their last digit.
        if (units is >= 2 and <= 4 && tens is < 12 or > 14)
            return few;
        return many;
    }
}
