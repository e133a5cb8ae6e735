/*
 * Passes pointer input on the call view to the chat sheet model, and only while the chat is open.
 * A press that lands on the sleep target the layout computes moves focus to the view and puts the
 * chat to sleep. A move reports whether the pointer is over the sheet and over the bubble zone.
 * Leaving the view clears both flags.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Point = Windows.Foundation.Point;
using Taltenor.Core.DesignSystem;
using CallLayout = Taltenor.Core.Windows.CallViewLayout;

namespace Taltenor.App.Windows;

sealed partial class CallView
{
    void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        // A press does nothing unless the chat is open and its model allows sleeping.
        if (!_chat.IsOpen || !_chat.Model.CanSleep)
        {
            return;
        }
        var current = args.GetCurrentPoint(this).Position;
        bool inTag = CallLayout.ClickSleepsChat(
            new CGPoint(current.X, current.Y),
            new CGSize(ActualWidth, ActualHeight),
            _chat.ToggleFrame);
        if (!inTag) return;
        Focus(FocusState.Programmatic);
        _chat.Model.Sleep();
    }

    // Tracks the pointer against the sheet and the bubbles while the chat is open.
    void OnPointerMoved(object sender, PointerRoutedEventArgs args)
    {
        if (!_chat.IsOpen)
        {
            return;
        }
        var current = args.GetCurrentPoint(this).Position;
        var pointer = CallLayout.Pointer(
            new CGPoint(current.X, current.Y),
            new CGSize(ActualWidth, ActualHeight),
            _context.BubbleFrames);
        // The sheet flag goes through the model's state record, while the zone flag has its own
        // Pointer call.
        _chat.Model.Update(state => state with { PointerInSheet = pointer.InSheet });
        _chat.Model.Pointer(pointer.InZone);
    }

    /// <summary>
    /// Called from PointerExited, so the model doesn't keep reporting hover after the pointer
    /// leaves.
    /// </summary>
    void PointerEnded()
    {
        if (!_chat.IsOpen) return;
        _chat.Model.Update(state => state with { PointerInSheet = false });
        _chat.Model.Pointer(false);
    }
}
