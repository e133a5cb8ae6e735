using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Taltenor.App.DesignSystem;

/// <summary>The window's one menu command, Ctrl+W, which closes (or hides) the window it is attached to.</summary>
public static class AppMenuKeyHandler
{
    public static void Attach(UIElement root, Action close)
    {
        var accelerator = new KeyboardAccelerator { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
        accelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            close();
        };
        root.KeyboardAccelerators.Add(accelerator);
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }
}
