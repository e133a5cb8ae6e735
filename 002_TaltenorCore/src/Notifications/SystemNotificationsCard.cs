namespace Taltenor.Core.Notifications;

using Taltenor.Core.App;
using Taltenor.Core.Preferences;

/// <summary>
/// The system-notifications card's words, in one arrangement for every back end.
/// </summary>
public static class SystemNotificationsCard
{
    public static string Title(Localization l) => l["macApp.systemNotifications.title"];

    /// <summary>
    /// Any state not named here, including unknown enum values, reads as off by policy.
    /// </summary>
    public static string Text(SystemNotificationState state, Localization l) => state switch
    {
        SystemNotificationState.Checking => l["macApp.systemNotifications.checking"],
        SystemNotificationState.On => WindowsWords.NotificationsOn.Text(l),
        SystemNotificationState.OffForApp => WindowsWords.NotificationsOffForApp.Text(l),
        SystemNotificationState.OffForAll => WindowsWords.NotificationsOffForAll.Text(l),
        _ => WindowsWords.NotificationsOffByPolicy.Text(l),
    };

    /// <summary>Null unless the user can turn notifications back on in the settings.</summary>
    public static string? Button(SystemNotificationState state, Localization l) =>
        state is SystemNotificationState.OffForApp or SystemNotificationState.OffForAll
            ? WindowsWords.NotificationsOpenSettings.Text(l)
            : null;
}
