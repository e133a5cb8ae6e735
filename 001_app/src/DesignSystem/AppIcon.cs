using Microsoft.UI.Xaml;
using Taltenor.App.Notifications;

namespace Taltenor.App.DesignSystem;

/// <summary>The app's mark on a window's title bar and taskbar button.</summary>
public static class AppIcon
{
    /// <summary>The mark the tray and the toasts use, carried with the app.</summary>
    public static void Apply(Window window)
    {
        // Uses the .ico beside the toast icon; without that file the window keeps its default
        // icon.
        var path = Path.ChangeExtension(NotificationCentre.IconPath, ".ico");
        if (File.Exists(path)) window.AppWindow.SetIcon(path);
    }
}
