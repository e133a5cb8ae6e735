/*
 * Holds the theme preference, stored as a raw string under DefaultsKey, and resolves it to
 * IsLight: Light and Dark are fixed, any other preference follows the systemIsDark callback.
 * Changed fires only when the resolved lightness flips, not on every preference change.
 */
using System;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.DesignSystem
{
    public sealed class ThemeController
    {
        public const string DefaultsKey = "taltenor.theme";

        private readonly TaltenorDefaults _defaults;
        private readonly Func<bool> _systemIsDark;
        private bool _isLight;

        public ThemeController(TaltenorDefaults defaults = null, Func<bool> systemIsDark = null)
        {
            _defaults = defaults;
            // With no callback the system counts as dark; a missing or unparseable stored value
            // starts as Dark.
            _systemIsDark = systemIsDark ?? (() => true);
            Preference = PreferenceEnums.ThemeFromRawValue(defaults?.GetString(DefaultsKey)) ?? ThemePreference.Dark;
            _isLight = Resolve(Preference, _systemIsDark());
        }

        public ThemePreference Preference { get; private set; }

        public bool IsLight => _isLight;

        public event Action Changed;

        /// <summary>
        /// Created without defaults, so it never persists and assumes a dark system.
        /// </summary>
        public static ThemeController Shared { get; set; } = new ThemeController();

        public static bool? LightFor(ThemePreference preference)
        {
            return preference switch
            {
                ThemePreference.Light => true,
                ThemePreference.Dark => false,
                _ => null,
            };
        }

        public static bool Resolve(ThemePreference preference, bool systemIsDark)
        {
            bool? light = LightFor(preference);
            return light is bool value ? value : !systemIsDark;
        }

        public void Use(ThemePreference next)
        {
            // A repeated preference neither writes defaults nor refreshes.
            if (next == Preference)
            {
                return;
            }
            Preference = next;
            _defaults?.Set(DefaultsKey, PreferenceEnums.RawValue(next));
            Refresh();
        }

        public void Follow(Taltenor.Core.Preferences.Preferences preferences)
        {
            if (preferences.Theme is ThemePreference theme)
            {
                Use(theme);
            }
        }

        public void SystemAppearanceChanged()
        {
            Refresh();
        }

        private void Refresh()
        {
            bool resolved = Resolve(Preference, _systemIsDark());
            // Example: switching from Dark to a preference other than Light or Dark on a dark
            // system changes Preference but not IsLight, so Changed is not raised.
            if (resolved == _isLight)
            {
                return;
            }
            _isLight = resolved;
            Changed?.Invoke();
        }
    }
}
