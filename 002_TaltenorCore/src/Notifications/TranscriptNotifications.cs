// TranscriptNotifications.swift — the core contract for visible notifications
// about incoming live transcripts and incoming chat.

namespace Taltenor.Core.Notifications;

/// <summary>
/// What a notification opens when it is acted on.
/// </summary>
public enum NotificationAction
{
    /// <summary>Present a transcript window and open the transcript tab.
    /// </summary>
    OpenTranscripts,

    /// <summary>Present a chat window and open the chat tab.</summary>
    OpenChat,
}

/// <summary>
/// The system's notification permission for the app.
/// </summary>
public enum SystemNotificationState
{
    /// <summary>The state is being read.</summary>
    Checking,

    /// <summary>Notifications are allowed.</summary>
    On,

    /// <summary>Notifications are off for this app.</summary>
    OffForApp,

    /// <summary>Notifications are off for all apps.</summary>
    OffForAll,

    /// <summary>Notifications are off by policy.</summary>
    OffByPolicy,
}
