// AppMenu.swift — the global application menu bodies.
// The menu commands route every modal window request through the
// window presenter.

namespace Taltenor.Core.Settings;

/// <summary>
/// The app menu's commands.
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
