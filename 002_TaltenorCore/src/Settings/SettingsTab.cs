// SettingsWindow.swift — the Settings window content and
// behavior.

namespace Taltenor.Core.Settings;

/// <summary>The five settings panes in their fixed order.</summary>
public enum SettingsTab
{
    /// <summary>
    /// Members take 0 to 4 in declaration order, so reordering them renumbers the panes.
    /// </summary>
    Personal,
    Devices,
    Camera,
    Integrations,
    Notifications,
}
