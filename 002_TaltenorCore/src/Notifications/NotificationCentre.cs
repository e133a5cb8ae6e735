using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;

namespace Taltenor.Core.Notifications;

/// <summary>
/// What a notification is, and what acting on it can do — as data, with no toolkit in it, so the
/// meaning is decided once for every back end.
/// </summary>
public sealed record NotificationContent
{
    /// <summary>The coalescing identity: posting the same id again replaces the notification.</summary>
    public required string Id { get; init; }

    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public required string Body { get; init; }
    /// <summary>
    /// Activation reads the "action" entry of UserInfo, not this property, so the two must name the
    /// same action.
    /// </summary>
    public required NotificationAction Action { get; init; }

    /// <summary>Context kept with the notification and read back when it is activated.</summary>
    public required IReadOnlyDictionary<string, string> UserInfo { get; init; }

    /// <summary>Some messages arrive constantly; they should appear without a sound.</summary>
    public bool IsSilent { get; init; }

    /// <summary>
    /// What this notification says, line by line in order: the title, the subtitle when there is
    /// one, and the body.
    /// </summary>
    public IReadOnlyList<string> ToastLines =>
        Subtitle is { } subtitle ? [Title, subtitle, Body] : [Title, Body];
}

/// <summary>
/// Builds notification content and reads back what an activated notification asks for. The user
/// info keys "action", "workspaceId" and "url" are written here and read by TranscriptsTarget and
/// ActionOf, so renaming a key on one side breaks the other.
/// </summary>
public static class NotificationCentre
{
    /// <summary>
    /// A meeting summary was exported to the workspace's transcript library.
    /// </summary>
    public static NotificationContent SummaryExported(
        PresenceEvents.SummaryExported export, string workspaceId, Localization l)
        => new NotificationContent
        {
            Id = export.DeduplicationKey,
            Title = l.Format("notifications.summaryExported.title", export.DisplayName),
            Body = string.Join(" · ", new[] { export.RoomName, export.Title }.Where(part => part is not null)),
            Action = NotificationAction.OpenTranscripts,
            UserInfo = new Dictionary<string, string>
            {
                ["action"] = "openTranscripts",
                ["workspaceId"] = workspaceId,
                ["url"] = export.Url ?? "",
            },
        };

    /// <summary>
    /// `author` is who posted (null when unknown); `preview` is the text to show.
    /// </summary>
    public static NotificationContent ChatMessage(ChatMessage message, string? author, string? roomName, string preview)
        => new NotificationContent
        {
            Id = message.Id,
            Title = roomName ?? "Taltenor",
            Subtitle = author,
            Body = preview,
            Action = NotificationAction.OpenChat,
            UserInfo = new Dictionary<string, string> { ["action"] = "openChat" },
            IsSilent = true,
        };

    /// <summary>
    /// The text for a chat message's notification: its localized preview, or else its shortened body.
    /// </summary>
    public static string ChatPreview(ChatMessage message, Localization l)
        => message.PreviewText(l) ?? MessageLinks.Shortened(message.Body);

    /// <summary>
    /// Summary-export notifications address what they describe: the receipt URL (falling back to
    /// the transcript library), resolved through the same rule everywhere.
    /// </summary>
    public static System.Uri TranscriptsTarget(IReadOnlyDictionary<string, string> userInfo)
    {
        // Only absolute http or https URLs are used. An empty url (SummaryExported stores "" when
        // the export has none), a relative one or any other scheme falls back to the transcript
        // library.
        if (userInfo.TryGetValue("url", out var url) && url.Length > 0 &&
            Uri.TryCreate(url, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp))
        {
            return absolute;
        }
        // A missing workspaceId yields "/workspaces//transcripts". Escaping keeps an id containing
        // "/" or "?" inside one path segment.
        var id = userInfo.TryGetValue("workspaceId", out var w) ? w : "";
        // The leading "/" resolves from the root of WebBaseUrl, replacing any path the base has.
        return new Uri(APIClient.AppEnvironment.WebBaseUrl, "/workspaces/" + Uri.EscapeDataString(id) + "/transcripts");
    }

    /// <summary>
    /// What an activated notification's user info asks for.
    /// </summary>
    public static NotificationAction? ActionOf(IReadOnlyDictionary<string, string> userInfo)
        => userInfo.TryGetValue("action", out var name) ? name switch
        {
            "openChat" => NotificationAction.OpenChat,
            "openTranscripts" => NotificationAction.OpenTranscripts,
            _ => null,
        } : null;
}
