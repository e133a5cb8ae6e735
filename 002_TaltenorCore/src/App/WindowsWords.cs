/*
 * Pairs a localization key with English fallback text, and groups static instances for presence
 * errors, sign-in, rooms, the tray menu, system-notification states and the shortcut table. Text
 * looks the key up in the given Localization. It returns the English when there is no
 * localization, when the lookup returns the key itself, or when the value is empty. Because the
 * type is a record struct, two values with the same key and English compare equal. MenuBarMenu
 * uses the reveal-logs entry, the login-denied entry and the three shortcut-footer names through
 * Text.
 */
namespace Taltenor.Core.App;

/// A Windows-only string: its localization key and the English shown when the table has no value for that key.
public readonly record struct WindowsWords(string Key, string English)
{
    /// Why the presence connection failed.
    public static readonly WindowsWords PresenceServerRejected = new("windowsApp.presence.serverRejected", "The server rejected the connection request.");
    /// <summary>
    /// Each presence failure has its own key, so a translation can vary per reason.
    /// </summary>
    public static readonly WindowsWords PresenceNoAccess = new("windowsApp.presence.noAccess", "You do not have access to this workspace.");
    public static readonly WindowsWords PresenceSessionInvalid = new("windowsApp.presence.sessionInvalid", "Your session is no longer valid. Sign in again.");
    public static readonly WindowsWords PresenceMalformedUrl = new("windowsApp.presence.malformedUrl", "Malformed presence URL");

    /// <summary>
    /// If the table has no translation, the whole English sentence is shown as it is.
    /// </summary>
    public static readonly WindowsWords SignInUnreadableAnswer = new("windowsApp.signIn.unreadableAnswer", "Could not sign in. The server's answer could not be read.");

    public static readonly WindowsWords RoomSaveFailed = new("windowsApp.rooms.saveFailed", "Could not save that room.");

    /// The tray's reveal item.
    public static readonly WindowsWords MenuRevealLogs = new("windowsApp.menu.revealLogs", "Show logs in File Explorer");

    /// Shown when starting at login has been turned off in Windows.
    public static readonly WindowsWords MenuLoginItemDenied = new("windowsApp.menu.loginItemDenied", "Turned off in Windows Settings");

    /// The state of system notifications for meeting messages.
    public static readonly WindowsWords NotificationsOn = new("windowsApp.systemNotifications.on", "A message sent in a meeting you are in raises a notification, unless the chat is already open.");
    /// <summary>
    /// Each notification message has its own key, and the English of each ends with where the
    /// setting is changed, or with nothing more for the policy case.
    /// </summary>
    public static readonly WindowsWords NotificationsOffForApp = new("windowsApp.systemNotifications.offForApp", "Notifications are off for Taltenor, so a message sent in a meeting raises nothing. The switch is in Windows Settings.");
    public static readonly WindowsWords NotificationsOffForAll = new("windowsApp.systemNotifications.offForAll", "Notifications are off for all apps on this computer, so a message sent in a meeting raises nothing. The switch is in Windows Settings.");
    public static readonly WindowsWords NotificationsOffByPolicy = new("windowsApp.systemNotifications.offByPolicy", "Your organization has turned notifications off on this computer, so a message sent in a meeting raises nothing.");
    public static readonly WindowsWords NotificationsOpenSettings = new("windowsApp.systemNotifications.openSettings", "Open Windows Settings");

    /// The help window's shortcut table.
    public static readonly WindowsWords ShortcutsGlobalNote = new("windowsApp.shortcuts.globalNote", "Global shortcuts work from any app while you are in a meeting.");
    /// <summary>
    /// The table's row labels. Each one is resolved through Text on its own, so a missing
    /// translation falls back for that row only.
    /// </summary>
    public static readonly WindowsWords ShortcutToggleMicrophone = new("windowsApp.shortcuts.toggleMicrophone", "Toggle microphone");
    public static readonly WindowsWords ShortcutToggleCamera = new("windowsApp.shortcuts.toggleCamera", "Toggle camera");
    public static readonly WindowsWords ShortcutDeafen = new("windowsApp.shortcuts.deafen", "Deafen (mute what you hear and what you send)");
    public static readonly WindowsWords ShortcutShareScreen = new("windowsApp.shortcuts.shareScreen", "Share your screen");
    public static readonly WindowsWords ShortcutToggleDock = new("windowsApp.shortcuts.toggleDock", "Show or hide the floating dock");
    public static readonly WindowsWords ShortcutLeave = new("windowsApp.shortcuts.leave", "Leave the meeting");
    public static readonly WindowsWords ShortcutPushToTalk = new("windowsApp.shortcuts.pushToTalk", "Push to talk");
    /// <summary>
    /// This English text says push to talk is off by default and can be turned on in Settings,
    /// Devices.
    /// </summary>
    public static readonly WindowsWords ShortcutPushToTalkOff = new("windowsApp.shortcuts.pushToTalkOff", "Off by default. Turn it on in Settings, Devices.");
    public static readonly WindowsWords ShortcutThisList = new("windowsApp.shortcuts.thisList", "This list");
    public static readonly WindowsWords ShortcutCloseTopmost = new("windowsApp.shortcuts.closeTopmost", "Close the topmost panel");
    public static readonly WindowsWords ShortcutSettings = new("windowsApp.shortcuts.settings", "Settings");

    /// The names in the tray menu's shortcut footer.
    public static readonly WindowsWords MenuShortcutMic = new("windowsApp.menu.shortcutMic", "Mic");
    /// <summary>
    /// MenuBarMenu.ShortcutSummary puts these names, together with the mic name above, before their
    /// hotkeys in the footer.
    /// </summary>
    public static readonly WindowsWords MenuShortcutCamera = new("windowsApp.menu.shortcutCamera", "Camera");
    public static readonly WindowsWords MenuShortcutDock = new("windowsApp.menu.shortcutDock", "Dock");
    /// <summary>
    /// Unlike the other entries, this is a lowercase phrase.
    /// </summary>
    public static readonly WindowsWords ShortcutWorksFromAnyApp = new("windowsApp.shortcuts.worksFromAnyApp", "works from any app");

    /// The key's value, else the English.
    public string Text(Taltenor.Core.Preferences.Localization? localization)
        => localization is not null && localization[Key] is var s && s != Key && s.Length > 0 ? s : English;
}
