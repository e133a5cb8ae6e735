using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// The footer's status and the picture button's tooltip: precedence, words, and tone, pure
/// so a unit test can hold every branch.
/// </summary>
public static class FigmaCardStatus
{
    public static (string text, FigmaLineTone tone) Status(Localization l, DateTimeOffset? renderedAt,
        DateTimeOffset now, bool isRefreshing, bool isRefused, int pendingCount, DateTimeOffset? seatLimitUntil)
    {
        // Precedence is seat wait, then pending frames, then refreshing, then refusal, then age. A
        // refresh hides the seat wait, but pending frames outrank the refresh.
        if (seatLimitUntil is { } until && !isRefreshing)
            return (FigmaSeatLimit.Text(until, l), FigmaLineTone.Warning);
        if (pendingCount > 0)
            return (l.FormatCount("chat.figma.morePending", pendingCount), FigmaLineTone.Warning);
        if (isRefreshing) return (l["chat.figma.refreshing"], FigmaLineTone.Subtle);
        if (isRefused) return (l["chat.figma.busy"], FigmaLineTone.Warning);
        // Reached only when nothing else applies; the age line is muted, not a warning.
        return (l.Format("chat.figma.age", FigmaPreviewAge.Text(renderedAt, now, l)), FigmaLineTone.Muted);
    }

    /// <summary>
    /// What the card speaks to assistive technology: the seat wait, pending frames,
    /// refreshing, or a refusal; nothing otherwise.
    /// </summary>
    public static string? Announcement(Localization l, bool isRefreshing, bool isRefused,
        int pendingCount, DateTimeOffset? seatLimitUntil)
    {
        // This follows the same order as Status so spoken and shown text agree. The age line is
        // never announced, so an idle card returns null.
        if (seatLimitUntil is { } until && !isRefreshing) return FigmaSeatLimit.Text(until, l);
        if (pendingCount > 0) return l.FormatCount("chat.figma.morePending", pendingCount);
        if (isRefreshing) return l["chat.figma.refreshing"];
        return isRefused ? l["chat.figma.busy"] : null;
    }

    /// <summary>
    /// The picture button's tooltip and accessibility label, naming the frame when there is
    /// one and a plain label otherwise.
    /// </summary>
    public static string RefreshLabel(Localization l, bool isRefreshing, string name)
    {
        // A null or empty name falls back to the generic label.
        if (!string.IsNullOrEmpty(name))
            return l.Format(isRefreshing ? "chat.figma.refreshingFrame" : "chat.figma.refreshFrame", name);
        return l[isRefreshing ? "chat.figma.refreshingAria" : "chat.figma.refresh"];
    }
}

/// <summary>The seat-wait line with the deadline's month and day, shared by the message line
/// and the composer chip so the two can never word the same deadline differently.</summary>
public static class FigmaSeatLimit
{
    public static string Text(DateTimeOffset until, Localization l, TimeZoneInfo? zone = null)
    {
        var culture = l.FormattingCulture;
        // The zone parameter lets a caller pin the zone; without it the machine's local zone
        // decides which day the deadline lands on.
        var local = TimeZoneInfo.ConvertTime(until, zone ?? TimeZoneInfo.Local);
        // Month and day only, in the reader's formatting culture.
        var date = local.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
        return l.Format("chat.figma.seatLimit", date);
    }
}
