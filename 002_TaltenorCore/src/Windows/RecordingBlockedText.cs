/*
 * Builds the lead sentence that explains why recording is blocked. It reports either the plan that
 * is required or that the allowance is spent, adding the day it comes back when that day is known.
 * Day formats that date with a pattern chosen per language.
 */
using System;
using System.Globalization;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

public static class RecordingBlockedText
{
    public static string Lead(RecordingBlock block, Localization l)
    {
        if (block.Reason == RecordingBlock.BlockReason.NotOnPlan)
        {
            return l.Format("room.recording.blocked.notOnPlan", RecordingBlock.PlanName(block.RequiredPlan));
        }
        return block.ComesBack is { } date
            ? l.Format("room.recording.blocked.spentOn", Day(date, l.FormattingCulture))
            : l["room.recording.blocked.spent"];
    }

    public static string Day(DateTimeOffset date, CultureInfo culture)
    {
        // Formatting in UTC keeps the printed day the same whatever the machine's time zone.
        var utc = date.UtcDateTime;
        // Any language not listed here falls back to the day-dot pattern.
        return culture.TwoLetterISOLanguageName switch
        {
            "ru" => utc.ToString("d MMMM yyyy 'г.'", culture),
            "es" => utc.ToString("d 'de' MMMM 'de' yyyy", culture),
            "it" or "fr" => utc.ToString("d MMMM yyyy", culture),
            _ => utc.ToString("d. MMMM yyyy", culture),
        };
    }
}
