/*
 * Keeps the localization's language in step with the stored account preferences. The constructor
 * subscribes at once, but changes are forwarded only between Apply, which pushes the current
 * language and turns following on, and Stop. Dispose removes the subscription.
 */
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using System;

namespace Taltenor.Core.Preferences;


/// <summary>Forwards the account's language pick into Localization.</summary>
public sealed class AccountLanguage : IDisposable
{
    private readonly PreferencesStore _preferences;

    private readonly Localization _localization;

    public AccountLanguage(PreferencesStore preferences, Localization localization)
    {
        _preferences = preferences;
        _localization = localization;
        _preferences.PropertyChanged += OnPreferencesChanged;
    }

    private bool _following;

    public bool IsFollowing
    {
        get
        {
            return _following;
        }


    }


    public void Apply()
    {
        _localization.Use(_preferences.Preferences.Language);
        _following = true;
    }



    public void Stop()
    {
        _following = false;
    }


    private void OnPreferencesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only a change reported under the name "Preferences" carries a new language pick; other
        // property changes, and any change while not following, are ignored.
        if (!_following || args.PropertyName != "Preferences")
        {
            return;
        }


        _localization.Use(_preferences.Preferences.Language);
    }


    public void Dispose()
    {
        _preferences.PropertyChanged -= OnPreferencesChanged;
    }


}
