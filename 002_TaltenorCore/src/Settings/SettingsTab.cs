// SettingsWindow.swift — the Settings window content and
// behavior (§10.4).

namespace Taltenor.Core.Settings;

/// <summary>The five settings panes in their fixed order (Taltenor-IOS-020 slice §10.4).</summary>
public enum SettingsTab
{
    Personal,
    Devices,
    Camera,
    Integrations,
    Notifications,
}
