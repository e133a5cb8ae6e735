using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// The shell's window-wide focus-visibility watcher: every key press is reported as keyboard input, and a
/// pointer press is reported by the button that made it.
public static class FocusVisibilityWatcher
{
    public static void Watch(UIElement root)
    {
        // Handled events are still reported, so presses that controls consume still update focus
        // visibility.
        root.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), handledEventsToo: true);
        root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerPressed), handledEventsToo: true);
    }

    private static void OnKeyDown(object sender, KeyRoutedEventArgs args) =>
        FocusVisibility.Shared.Note(InputKind.KeyDown);

    private static void OnPointerPressed(object sender, PointerRoutedEventArgs args)
    {
        PointerPoint point = args.GetCurrentPoint(sender as UIElement);
        // The right button wins when both are held. A press with neither button counts as other.
        InputKind kind = point.Properties.IsRightButtonPressed ? InputKind.RightMouseDown
                       : point.Properties.IsLeftButtonPressed ? InputKind.LeftMouseDown
                       : InputKind.OtherMouseDown;
        FocusVisibility.Shared.Note(kind);
    }
}
