// AppMenu.swift — the global application menu bodies (Taltenor-IOS-020 slice
// §8). The menu commands route every modal window request through the
// window presenter.

namespace Taltenor.Core.Settings;

/// <summary>
/// The app menu's commands (Taltenor-IOS-020 slice §8.1).
/// </summary>
public enum AppMenuCommand
{
    /// <summary>Preferences… (Command-,).</summary>
    OpenSettings,

    /// <summary>Show Keyboard Shortcuts (Command-/).</summary>
    ShowShortcuts,

    /// <summary>Escape.</summary>
    Escape,

    /// <summary>Quit app (Command-Q).</summary>
    Quit,

    /// <summary>Close window (Command-W).</summary>
    CloseWindow,
}
