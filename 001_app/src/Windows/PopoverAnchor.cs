using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>A control with its popover drawn over it.</summary>
/// <remarks>
/// The popover is a child whose size does not change layout, so the control never moves, and it is raised above lifted
/// bar-mates when it opens, so an earlier sibling's shadow or glass cannot paint over it.
/// </remarks>
internal sealed class PopoverAnchor : Grid
{
    // Lifts the popover above the button.
    public const double Lift = 50;
    public event Action? Closed;

    private readonly FrameworkElement _control;
    /// <summary>
    /// A zero-size canvas gives the popover no say in the grid's measure, so the anchor is always
    /// sized by the control alone.
    /// </summary>
    private readonly Canvas _layer = new()
    {
        Width = 0,
        Height = 0,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    private FrameworkElement? _popover;
    private UIElement? _root;
    private PointerEventHandler? _outside;
    private KeyEventHandler? _escape;

    public PopoverAnchor(FrameworkElement control)
    {
        _control = control;
        Children.Add(control);
        Children.Add(_layer);
        // Closed when the anchor leaves, so it never outlives its anchor and keeps catching clicks elsewhere.
        Unloaded += (_, _) => Close(notify: false);
    }

    public bool IsOpen => _popover is not null;

    public void Open(FrameworkElement popover)
    {
        // Replacing an open popover drops the old one and its handlers without raising Closed.
        Close(notify: false);
        _popover = popover;
        popover.SizeChanged += (_, _) => Place();
        _layer.Children.Add(popover);
        Canvas.SetZIndex(this, 1);
        Place();
        // The root is kept so Close detaches from the same element it attached to.
        _root = XamlRoot?.Content;
        // Set to true so presses that buttons elsewhere already handled still dismiss.
        _root?.AddHandler(PointerPressedEvent, OutsidePressHandler, handledEventsToo: true);
        // Escape that content inside has already handled does not close the popover.
        _root?.AddHandler(KeyDownEvent, EscapeHandler, handledEventsToo: false);
    }

    public void Close() => Close(notify: true);

    private void Close(bool notify)
    {
        if (_popover is null)
        {
            return;
        }
        _layer.Children.Remove(_popover);
        _popover = null;
        Canvas.SetZIndex(this, 0);
        _root?.RemoveHandler(PointerPressedEvent, OutsidePressHandler);
        _root?.RemoveHandler(KeyDownEvent, EscapeHandler);
        _root = null;
        if (notify)
        {
            Closed?.Invoke();
        }
    }

    // Centred on the control, lifted above it. Overhang past the sides is fine, so a narrow panel never pulls its row in.
    private void Place()
    {
        var popover = _popover;
        if (popover is null)
        {
            return;
        }
        // Before the first layout pass the actual size is 0, so the desired size stands in until
        // SizeChanged places it again.
        var width = popover.ActualWidth > 0 ? popover.ActualWidth : popover.DesiredSize.Width;
        var height = popover.ActualHeight > 0 ? popover.ActualHeight : popover.DesiredSize.Height;
        // A control 40 wide and a popover 200 wide give a left of -80, an overhang of 80 each
        // side.
        Canvas.SetLeft(popover, (_control.Width - width) / 2);
        // A control 40 high and a popover 120 high give a top of 40-50-120 = -130.
        Canvas.SetTop(popover, _control.Height - Lift - height);
    }

    /// <summary>
    /// The delegate is cached so RemoveHandler gets the same instance AddHandler did. A fresh
    /// method-group delegate would not match, and the handler would stay attached.
    /// </summary>
    private PointerEventHandler OutsidePressHandler => _outside ??= OnOutsidePress;
    private KeyEventHandler EscapeHandler => _escape ??= OnKey;

    // A press inside either element stays, so a drag over the pill does not dismiss its own popover.
    private void OnOutsidePress(object sender, PointerRoutedEventArgs args)
    {
        if (_popover is null)
        {
            return;
        }
        if (Contains(_popover, args) || Contains(_control, args))
        {
            return;
        }
        Close();
    }

    private void OnKey(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Escape || _popover is null)
        {
            return;
        }
        args.Handled = true;
        Close();
        // Hand focus back where it came from, or arrow keys go dead once the focused popover content vanishes.
        _control.Focus(FocusState.Programmatic);
    }

    private static bool Contains(FrameworkElement element, PointerRoutedEventArgs args)
    {
        var point = args.GetCurrentPoint(element).Position;
        return point.X >= 0 && point.Y >= 0 && point.X <= element.ActualWidth && point.Y <= element.ActualHeight;
    }
}
