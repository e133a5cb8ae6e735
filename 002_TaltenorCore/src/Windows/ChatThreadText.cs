using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// How the thread shows what it loaded: which messages continue a group, what a day divider reads,
/// the time and accessibility wording, and which rows carry menu actions. A group breaks on a new
/// author, a new day and a five-minute gap.
/// </summary>
public static class ChatThreadText
{
    /// <summary>Whether the message continues the same-author group the one before it opened.</summary>
    public static bool IsGrouped(ChatMessage message, ChatMessage? previous, TimeZoneInfo? zone = null)
    {
        if (previous is null || previous.AuthorIdentity != message.AuthorIdentity)
        {
            return false;
        }

        // The day is checked before the gap, so two messages a minute apart on either side of
        // midnight in the zone still start separate groups.
        if (!SameDay(previous.CreatedAt, message.CreatedAt, zone))
        {
            return false;
        }

        // Strictly under 300 seconds, so messages exactly five minutes apart split. A message
        // timestamped before the previous one gives a negative gap and stays grouped.
        return (message.CreatedAt - previous.CreatedAt).TotalSeconds < 300;
    }

    /// <summary>
    /// The heading above a message - the day it belongs to - or <c>null</c> when it is not the
    /// first of its own day.
    /// </summary>
    public static string? DayHeading(ChatMessage message, ChatMessage? previous, Localization l, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        if (previous is not null && SameDay(previous.CreatedAt, message.CreatedAt, zone))
        {
            return null;
        }

        var tz = zone ?? TimeZoneInfo.Local;
        // The same zone is used as in SameDay, so headings and grouping agree on where a day
        // starts.
        var moment = TimeZoneInfo.ConvertTime(message.CreatedAt, tz).Date;
        var today = TimeZoneInfo.ConvertTime(now, tz).Date;
        if (moment == today)
        {
            return l["chat.today"];
        }

        // Anything older than yesterday, and any date after today, falls through to the weekday
        // format below.
        if (moment == today.AddDays(-1))
        {
            return l["chat.yesterday"];
        }

        var culture = l.FormattingCulture;
        var format = culture.TwoLetterISOLanguageName switch
        {
            "en" => "dddd, MMM d",
            "de" => "dddd, d. MMM",
            _ => "dddd d MMM"
        };
        return moment.ToString(format, culture);
    }

    /// <summary>The time a message shows, in the prefs' locale and the user's zone.</summary>
    public static string Time(DateTimeOffset createdAt, Localization l, TimeZoneInfo? zone = null)
    {
        var culture = l.FormattingCulture;
        return TimeZoneInfo.ConvertTime(createdAt, zone ?? TimeZoneInfo.Local)
            .ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>
    /// The message's accessibility wording - who and what.
    /// </summary>
    public static string AccessibilityText(ChatThreadRow row, string authorName, Localization l)
    {
        var message = row.Message;
        // The pending gallery's count takes precedence over the message's picture count. When both
        // are null, the file, link and body wording follow in that order.
        if ((row.PendingGallery?.Count ?? message.PictureCount) is { } pictures)
        {
            return $"{authorName}, {l.FormatCount("chat.attachment.pillPictures", pictures)}";
        }

        if (message.Attachment is { } file)
        {
            return l.Format("chat.attachment.messageWithFile", authorName, file.Name);
        }

        if (FigmaNames(message) is { } previews)
        {
            return l.Format("chat.messageFrom", authorName, string.Join(", ", previews.Select(p => p.DisplayName ?? p.Url)));
        }

        return l.Format("chat.messageFrom", authorName, message.Body);
    }

    /// <summary>
    /// The previews a Figma message's card names - <c>null</c> unless the message has a link
    /// layout and at least one preview.
    /// </summary>
    public static IReadOnlyList<LinkPreview>? FigmaNames(ChatMessage message) =>
        message.LinkLayout is not null && message.LinkPreviews?.Count > 0 ? message.LinkPreviews : null;

    /// <summary>Whether the row carries anything the card's own controls do not (menu actions).</summary>
    public static bool HasControls(ChatThreadRow row) =>
        row.Message.Attachment is not null
            || row.Message.Meeting is not null
            || row.IsPending
            || row.Message.LinkPreviews is not null;

    private static bool SameDay(DateTimeOffset a, DateTimeOffset b, TimeZoneInfo? zone)
    {
        var tz = zone ?? TimeZoneInfo.Local;
        return TimeZoneInfo.ConvertTime(a, tz).Date == TimeZoneInfo.ConvertTime(b, tz).Date;
    }
}
