/*
 * Lets a caller rerun a redraw action whenever a Localization announces that its served text
 * changed, and returns a handle whose disposal detaches the handler.
 */
using System;
using System.ComponentModel;

namespace Taltenor.Core.Preferences;

/// <summary>Runs a closure when the served language changes.</summary>
public static class LocalizationChanges
{
    private sealed class Subscription : IDisposable
    {
        private Action _cancel;

        public Subscription(Action cancel)
        {
            _cancel = cancel;
        }


        public void Dispose()
        {
            _cancel?.Invoke();
            _cancel = null;
        }


    }


    public static IDisposable OnLanguageChange(this Localization localization, Action redraw)
    {
        void Handler(Object sender, PropertyChangedEventArgs args)
        {
            // Localization.Use raises "Item[]" only after SetProperty reports a new pick, so this
            // fires once per language switch.
            if (args.PropertyName == "Item[]")
            {
                redraw();
            }
        }


        localization.PropertyChanged += Handler;
        return new Subscription(() => localization.PropertyChanged -= Handler);
    }
}
