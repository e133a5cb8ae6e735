using System.Linq;
using Taltenor.Core.Observation;

namespace Taltenor.Core.Settings;

/// The Settings pane's visible tab, so every shell runs the same one.
public sealed class SettingsRoute : ObservableObject
{
    private SettingsTab _tab;

    /// Defaults to Personal.
    public SettingsRoute(SettingsTab tab = SettingsTab.Personal)
    {
        _tab = tab;
    }

    /// The visible tab. Plain settable: the host routes tab taps through here.
    public SettingsTab Tab { get => _tab; set => SetProperty(ref _tab, value); }
}

/// The Settings tabs: the dotted keys their labels come from, their stored
/// raw values, and which of them a signed-out pane still shows.
///
/// The order is declaration order: it is the order the tabs are laid out in.
public static class SettingsTabs
{
    /// Every tab, in bar order. A signed-out pane uses <see cref="Available"/>
    /// instead, which is every tab but the ones that need an account.
    public static readonly IReadOnlyList<SettingsTab> AllCases = Enum.GetValues<SettingsTab>();

    /// The raw value for one tab. It is deliberately stable: a persisted value
    /// must not change when the enum is reordered.
    public static string RawValue(this SettingsTab tab) => tab switch
    {
        SettingsTab.Personal => "personal",
        SettingsTab.Devices => "devices",
        SettingsTab.Camera => "camera",
        SettingsTab.Integrations => "integrations",
        _ => "notifications",
    };

    /// The catalog key for one tab's label.
    public static string TitleKey(this SettingsTab tab) => "settings.tabs." + tab.RawValue();

    /// The three tabs that are about the account alone and so have nothing
    /// to show without one.
    public static bool AccountOnly(this SettingsTab tab) => tab is SettingsTab.Personal or SettingsTab.Integrations or SettingsTab.Notifications;

    /// The tab set for whether there is an account, in bar order.
    public static IReadOnlyList<SettingsTab> Available(bool hasSession)
        => hasSession ? AllCases : AllCases.Where(tab => !tab.AccountOnly()).ToList();

    /// Reads a stored tab, falling back to the first tab available to the
    /// caller, or Personal when there is none.
    public static SettingsTab Parse(string raw, bool hasSession)
    {
        // Signed out, this drops Personal, Integrations and Notifications. A stored account-only
        // tab cannot be read back then.
        IReadOnlyList<SettingsTab> available = Available(hasSession);
        foreach (SettingsTab tab in available)
        {
            // The match is exact and case-sensitive. Any member the RawValue switch does not list
            // shares "notifications" with Notifications.
            if (tab.RawValue() == raw) return tab;
        }

        // Example: "integrations" read while signed out returns the first remaining tab in bar
        // order. Personal is returned only when no tab is available, even though it is
        // account-only.
        return available.Count > 0 ? available[0] : SettingsTab.Personal;
    }
}
