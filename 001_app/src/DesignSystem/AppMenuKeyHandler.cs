using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Taltenor.App.Shortcuts;
using Taltenor.Core.Settings;
using Windows.System;
using Windows.UI.Core;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The app's menu keys (<see cref="AppMenuKeys"/>, matched through the keyboard layout) on the window they are
/// attached to: Ctrl+W closes (or hides) that window; the others run the app-wide commands set at launch.
/// </summary>
public static class AppMenuKeyHandler
{
    /// <summary>
    /// Set at launch; a command whose action is still null is left unhandled, so the key travels on
    /// to other handlers.
    /// </summary>
    public static Action? OpenSettings { get; set; }
    public static Action? ShowShortcuts { get; set; }
    public static Action? Escape { get; set; }
    public static Action? Quit { get; set; }

    public static void Attach(UIElement root, Action close)
    {
        root.KeyDown += (_, args) =>
        {
            // Modifier state is read from the thread's keyboard, and the current layout is passed
            // so a key matches by the character it types.
            var command = AppMenuKeys.Command((ushort)args.Key, Down(VirtualKey.Control), Down(VirtualKey.Shift),
                Down(VirtualKey.Menu), Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows), ThreadKeyboardLayout.Current());
            var run = command switch
            {
                AppMenuCommand.OpenSettings => OpenSettings,
                AppMenuCommand.ShowShortcuts => ShowShortcuts,
                AppMenuCommand.Escape => Escape,
                AppMenuCommand.Quit => Quit,
                AppMenuCommand.CloseWindow => close,
                _ => null,
            };
            // Only a matched command marks the key handled; every other key bubbles on unchanged.
            if (run is null) return;
            args.Handled = true;
            run();
        };
    }

    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
