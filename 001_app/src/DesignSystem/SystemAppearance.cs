using Microsoft.Win32;
using System.Security;

namespace Taltenor.App.DesignSystem;

/// The app's appearance, which follows the app theme by default and can be
/// pinned by an explicit override.
public static class SystemAppearance
{
    /// <summary>
    /// The explicit Dark Mode toggle: null follows the app theme, a value
    /// pins light or dark.
    /// </summary>
    public static bool? DarkOverride { get; set; }

    /// <summary>
    /// Dark while the override pins dark, else when the app theme is not light.
    /// </summary>
    public static bool AppsAreDark => DarkOverride ?? !AppTheme.IsLight;

    /// <summary>
    /// Whether Windows is set to dark apps, read from the user's registry;
    /// dark when the setting is missing.
    /// </summary>
    public static bool OsAppsAreDark
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // Dark unless AppsUseLightTheme holds a nonzero int. A missing key, a missing
                // value, or a value of another type all read as dark.
                return !(key?.GetValue("AppsUseLightTheme") is int apps && apps != 0);
            }
            catch (SecurityException)
            {
                return false;
            }
        }
    }

    /// The menu chrome's palette, which follows the app appearance.
    public static MenuTheme MenuTheme => AppsAreDark ? MenuTheme.Dark : MenuTheme.Light;
}
