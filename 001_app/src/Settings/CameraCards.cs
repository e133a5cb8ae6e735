using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Settings;

/// <summary>
/// The Camera tab: the card that picks the camera's filter.
/// Each choice is saved to the account's preferences and applied to the call, as the own tile's filter cycle does.
/// </summary>
internal static class CameraCards
{
    public static IEnumerable<FrameworkElement> Build(SettingsModels models)
    {
        var l = models.Localization;
        var effects = models.Preferences.Preferences.CameraEffects;
        var card = new WebCard(l["room.selfMenu.filters"]) { Width = 560 };
        // Every filter value is offered, in declaration order.
        var filters = Enum.GetValues<CameraFilter>().Select(filter => (filter, filter.Label())).ToList();
        var picker = new WebSelect<CameraFilter>(l["room.selfMenu.filters"], filters, effects.Filter);
        // Each choice is saved, and applied to a running call if there is one.
        picker.SelectionChanged += filter => Save(models, effects => effects with { Filter = filter });
        card.Body.Children.Add(picker);
        yield return card;
    }

    private static void Save(SettingsModels models, Func<CameraEffectsPreferences, CameraEffectsPreferences> change)
    {
        _ = models.Preferences.UpdateAsync(preferences => preferences with { CameraEffects = change(preferences.CameraEffects) });
        // With no call running, only the saved preference changes.
        models.Call?.ApplyCameraEffects(models.Preferences.Preferences.CameraEffects);
    }
}
