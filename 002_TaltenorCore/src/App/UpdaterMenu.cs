using Taltenor.Core.Preferences;

namespace Taltenor.Core.App;

/// <summary>
/// What the Application menu shows about updates, shared so every host words it the same.
/// </summary>
public static class UpdaterMenu
{
    /// <summary>
    /// Both texts come from localization keys, so every host shows the same wording.
    /// </summary>
    public static string MenuTitle(this IUpdater updater, Localization l) =>
        l[updater.IsAvailable ? "macApp.menu.checkForUpdates" : "macApp.menu.updatesUnavailable"];
}
