using Microsoft.UI.Xaml;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Preferences;

/// <summary>
/// The Swift <c>@Environment(\.localization)</c> on Windows: a view's live subscription to
/// <see cref="LocalizationChanges.OnLanguageChange"/> (src/Preferences/Localization.swift:151),
/// torn with the view so a language flip never redraws a window its user had closed.
/// </summary>
public static class LocalizationEnvironment
{
    /// <summary>
    /// The view reading <paramref name="localization"/>: observing starts where the view joins
    /// the tree (Loaded) and ends where it leaves it (Unloaded), <paramref name="redraw"/> on
    /// every flip while it is attached — how a flip repaints a view left open across it.
    /// </summary>
    public static void Follow(FrameworkElement owner, Localization localization, Action redraw)
    {
        // Shared by both handlers; null means the view is not following.
        IDisposable? subscription = null;
        void Start()
        {
            // The ??= keeps one subscription per view even when Start runs twice, as when Follow
            // starts an already-loaded view and Loaded then fires. A second one would redraw twice
            // per flip and never be disposed.
            subscription ??= LocalizationChanges.OnLanguageChange(localization, redraw);
        }

        void Stop()
        {
            subscription?.Dispose();
            // Clearing it lets a later Loaded subscribe again when the view re-enters the tree.
            // Otherwise ??= would keep the disposed token.
            subscription = null;
        }

        // An Unloaded can arrive after a newer Loaded when a view moves in the tree, so
        // the subscription stops only once the owner is really out of it.
        owner.Loaded += (_, _) => Start();
        owner.Unloaded += (_, _) => { if (!owner.IsLoaded) Stop(); };
        // A view already loaded when Follow is called has missed its Loaded, so it starts
        // following here.
        if (owner.IsLoaded) Start();
    }

    /// <summary>The view-less imperative surfaces (the notification toast; the tray and the
    /// chat window reach the one seam through their own helpers): subscribes now, disposing
    /// the returned token when the surface closes — the same <see cref="LocalizationChanges.OnLanguageChange"/>
    /// seam, for the caller that holds the Core <see cref="Localization"/> and owns its own
    /// shutdown.</summary>
    public static IDisposable Follow(Localization localization, Action redraw)
        => LocalizationChanges.OnLanguageChange(localization, redraw);
}
