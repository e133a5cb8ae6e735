using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Taltenor.Core.App;
using Taltenor.Core.Notifications;

namespace Taltenor.App.Notifications;

/// <summary>
/// The Windows side of the Core notification centre: WindowsAppNotifications.swift's one
/// seam over the App Notifications API. <see cref="Post"/> carries
/// the same content the decision engine reduces to on Mac, with the toast's own Title/Body kept
/// out of the tag; <see cref="HandleLaunch"/> reduces a click, whether it launched
/// the app or resumed it, to the same <i>Open transcripts</i> the Open button sends.
/// </summary>
internal sealed class NotificationCentre : IDisposable
{
    /// <summary>
    /// Set only when Register succeeds. Post and Dispose both do nothing while it is false.
    /// </summary>
    private bool _registered;

    /// <summary>
    /// Send Mac's <c>.openChatRequested</c> (Notifications.swift:43) to the window: the one
    /// route Binding, the tray and FilesSearch already use.
    /// </summary>
    public Action? OnOpenChat { get; set; }

    /// <summary>
    /// Show the window on the transcripts route (WindowsWindows.swift): the typed
    /// <c>transcripts://summary/{file-id}</c> link opens that summary; a
    /// bare or foreign target opens the library.
    /// </summary>
    public Action<Uri>? OnOpenTranscripts { get; set; }

    /// <summary>
    /// Register the toast so a notification can appear at all: the display name, the
    /// registered app's icon, and the click handler invoked from any thread.
    /// </summary>
    public void Register()
    {
        var manager = AppNotificationManager.Default;
        // Attached before Register is called, the order the App Notifications API expects.
        manager.NotificationInvoked += (_, args) =>
        {
            // Copy the arguments out before hopping threads: the event payload is not
            // guaranteed to outlive the handler (WindowsAppNotifications.swift).
            var arguments = new Dictionary<string, string>(args.Arguments);
            // If the UI queue is shut down, TryEnqueue returns false and the click is dropped.
            _ui.TryEnqueue(() => Invoked(arguments));
        };

        try
        {
            // Register throws on failure, which leaves _registered false. Every later Post then
            // returns without showing or logging anything.
            manager.Register("Taltenor", new Uri(IconPath));
            _registered = true;
            Log.App("notifications: registered");
        }
        catch (Exception error)
        {
            // Registration that cannot happen must not fail silently (WindowsAppNotifications.swift).
            Log.App($"notifications: registration failed: {error.Message}");
        }
    }

    /// <summary>
    /// The registered icon's path: the toast renders from the registered URI, so the asset
    /// is carried with the app, the mark the tray uses (TaltenorTrayView.cs: IconPath).
    /// </summary>
    public static string IconPath =>
        Path.Combine(AppContext.BaseDirectory, "Resources", "Tray", "taltenor-mark.png");

    /// <summary>
    /// A click that launched the app rather than resuming it — the cold activation Windows
    /// routes here (App.cs, the activation redirection events).
    /// </summary>
    public void HandleLaunch(AppNotificationActivatedEventArgs args)
        => Invoked(new Dictionary<string, string>(args.Arguments));

    /// <summary>
    /// The user's per-app notification setting (SystemNotificationsCard): a registered app's
    /// in Windows Settings — what toasts are now ruled by, so the card reads it,
    /// and the back-from-Settings refresh with it.
    /// </summary>
    public static SystemNotificationState Setting =>
        AppNotificationManager.Default.Setting switch
        {
            AppNotificationSetting.Enabled => SystemNotificationState.On,
            AppNotificationSetting.DisabledForApplication => SystemNotificationState.OffForApp,
            AppNotificationSetting.DisabledForUser => SystemNotificationState.OffForAll,
            _ => SystemNotificationState.OffByPolicy,
        };

    /// <summary>
    /// Present the reduced toast. Posts only a registered app's toast (Register succeeded),
    /// the same gate the decision engine applies on Mac: the live setting can change after
    /// <see cref="Register"/>, and a refused post is logged rather than thrown — presentation
    /// never interrupts the summary queue (Notifications.cs).
    /// </summary>
    public void Post(NotificationContent content)
    {
        // Without registration nothing is shown and nothing is logged.
        if (!_registered) return;

        var builder = new AppNotificationBuilder();
        // These arguments come back on click and are what Invoked reads the action and target
        // from.
        foreach (var (key, value) in content.UserInfo) builder.AddArgument(key, value);
        foreach (var line in content.ToastLines) builder.AddText(line);
        // The two silent paths mute the toast, since Mac's two request signposts
        // carry no sound (Notifications.swift:420).
        if (content.IsSilent) builder.MuteAudio();
        var toast = builder.BuildNotification();
        // A stable, bounded tag; never the user's conversation title, nor the filename.
        toast.Tag = Tag(content.Id);
        // The group decides whether a toast replaces the previous one (AppNotification.Group)
        // — the inversion Mac used to have to post and remove around.
        toast.Group = content.Action == NotificationAction.OpenChat ? "chat" : "summaries";

        try
        {
            AppNotificationManager.Default.Show(toast);
            Log.App($"notifications: posted {content.Action} {toast.Tag}");
        }
        catch (Exception error)
        {
            Log.App($"notifications: refused: {error.Message}");
        }
    }

    /// <summary>
    /// A toast tag under Windows' 64-character limit: the id itself, clipped. The id is
    /// fixed-width already (<see cref="NotificationContent.IdOf"/>), so this is defence in
    /// depth rather than a path that would change a tag.
    /// </summary>
    private static string Tag(string id) => id.Length > 64 ? id[..64] : id;

    /// <summary>
    /// One click, whatever launched it: the arguments carry the deep link the toast was
    /// built with, and the action is read through the shared model (Notifications.swift).
    /// </summary>
    private void Invoked(IReadOnlyDictionary<string, string> arguments)
    {
        // Both a live click and a cold launch arrive here on the UI thread.
        var action = Taltenor.Core.Notifications.NotificationCentre.ActionOf(arguments);
        switch (action)
        {
            case NotificationAction.OpenTranscripts:
                // The summary the notification names; a link that is not
                // a summary's — or an empty one, from the fourth silent path — leaves the
                // target null, the library.
                Log.App("notifications: clicked, open the summary");
                OnOpenTranscripts?.Invoke(Taltenor.Core.Notifications.NotificationCentre.TranscriptsTarget(arguments));
                break;
            case NotificationAction.OpenChat:
                // The chat-request toast opens the GLOBAL chat, never the dead
                // meetingUrl it once carried.
                Log.App("notifications: clicked, open the chat");
                OnOpenChat?.Invoke();
                break;
            default:
                Log.App("notifications: clicked, not one of ours");
                break;
        }
    }

    public void Dispose()
    {
        // Unregister is called only after a successful Register.
        if (_registered) AppNotificationManager.Default.Unregister();
    }

    /// <summary>
    /// Captured at construction, so the centre must be created on the UI thread. Clicks are posted
    /// back to that thread.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
}
