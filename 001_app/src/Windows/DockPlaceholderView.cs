/*
 * A canvas that draws a docked floating call strip: a row of circular placeholders for the
 * session's floating tiles, a centered chat button at the top, an events button near the bottom of
 * the band, and two collapsible text fields. Relevant changes from the call session, the bands
 * state and the quick field state all lead to Layout, which rebuilds the placeholders and
 * repositions every child from the current size. The chat button only toggles the quick field
 * state, whose change event then shows and focuses the field. The events button goes through
 * SetTray, which also reports the tray state to the bands object.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.System;

namespace Taltenor.App.Windows;

internal sealed class DockPlaceholderView : Microsoft.UI.Xaml.Controls.Canvas
{
    /// <summary>
    /// ChromeInset is the chat button's top offset, BubbleTopOffset the top of each placeholder,
    /// and BottomInset serves both as the tray padding and as spacing in the bottom placement math.
    /// </summary>
    private const double ChromeInset = 14; private const double BubbleTopOffset = 40;
    private const double BottomInset = 10;
    private readonly CallSession _session;
    private readonly FloatingQuickFieldState _quickField;
    private readonly FloatingBandsState _bands;
    private readonly Button _chat;
    private readonly Button _events;
    private readonly Border _field;
    private readonly TextBox _fieldText;
    private readonly Border _tray;
    private readonly TextBox _trayText;
    /// <summary>
    /// Added to Children before the buttons and fields, so those are drawn above the placeholders.
    /// </summary>
    private readonly Canvas _bubbles = new();
    private bool _isTrayOpen;

    public DockPlaceholderView(CallSession session, FloatingQuickFieldState quickField, FloatingBandsState bands, Localization l)
    {
        _session = session;
        _quickField = quickField;
        _bands = bands;
        Children.Add(_bubbles);
        _chat = Stand("Chat", l["floating.chat"]);
        // Visibility is not changed here; OnQuickFieldChanged reacts to the toggled state.
        _chat.Click += (_, _) => _quickField.Toggle();
        _events = Stand("Events", "Events");
        _events.Click += (_, _) => SetTray(!_isTrayOpen);
        _fieldText = new TextBox { PlaceholderText = l["chat.composerPlaceholder"], MinHeight = 32d, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_fieldText, l["chat.composerAria"]);
        _fieldText.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape)
                return;
            // Marking Escape handled keeps it from reaching parent elements, and the field closes
            // through the shared state.
            args.Handled = true;
            _quickField.Close();
        };
        _field = new Border { Width = 440, Height = 48, Padding = new(8), CornerRadius = new(18), Background = WebPaint.Brush(Colors.Elevated), Child = _fieldText, Visibility = Visibility.Collapsed };
        Children.Add(_field);
        _trayText = new TextBox { PlaceholderText = "03:00", MinHeight = 32d, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_trayText, "Timer");
        // Every key press is counted, Escape included, because the counter runs before the Escape
        // check.
        _trayText.KeyDown += (_, args) => { TrayKeyCount += 1; if (args.Key != VirtualKey.Escape) return; args.Handled = true; SetTray(false); };
        _tray = new Border { Width = 200, Height = 52, Padding = new(BottomInset), CornerRadius = new(26), Background = WebPaint.Brush(Colors.Elevated), Child = _trayText, Visibility = Visibility.Collapsed };
        Children.Add(_tray);
        SizeChanged += (_, _) => Layout();
        _session.PropertyChanged += OnChanged;
        _bands.PropertyChanged += OnBandsChanged;
        _quickField.PropertyChanged += OnQuickFieldChanged;
        // Detaching stops the shared state objects from calling into this view after it leaves the
        // tree.
        Unloaded += (_, _) =>
        {
            _session.PropertyChanged -= OnChanged;
            _bands.PropertyChanged -= OnBandsChanged;
            _quickField.PropertyChanged -= OnQuickFieldChanged;
        };
    }
    /// <summary>
    /// Being required with init, it has to be set in the object initializer that creates the view.
    /// </summary>
    public required Actions Callbacks { get; init; }

    public string QuickFieldText => _fieldText.Text;
    public int TrayKeyCount { get; private set; }
    public bool IsTrayOpen => _isTrayOpen;

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Other session properties are ignored.
        if (args.PropertyName is nameof(CallSession.FloatingTiles) or nameof(CallSession.IsFloatingLocked))
            Layout();
    }
    private void OnBandsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A fold request closes the tray first, but every bands change still relayouts.
        if (args.PropertyName == nameof(FloatingBandsState.FoldRequest))
            SetTray(false);
        Layout();
    }
    private void OnQuickFieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Visibility is set before Layout and focus after it, so the field is placed and shown
        // when it gets focus.
        _field.Visibility = _quickField.IsOpen ? Visibility.Visible : Visibility.Collapsed;
        Layout();
        if (_quickField.IsOpen)
            _fieldText.Focus(FocusState.Programmatic);
    }
    private void SetTray(bool open)
    {
        // The early return avoids repeating the bands notification and refocusing when the state
        // is unchanged.
        if (_isTrayOpen == open)
            return;
        _isTrayOpen = open;
        _tray.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _bands.EventsTrayOpenChanged(open);
        Layout();
        if (open)
            _trayText.Focus(FocusState.Programmatic);
    }

    private Button Stand(string text, string label)
    {
        var button = new Button { Content = text, Height = 32d, Padding = new(12, 0, 12, 0) };
        AutomationProperties.SetName(button, label);
        // The button joins Children right away, so its stacking order follows creation order.
        Children.Add(button);
        return button;
    }

    private void Layout()
    {
        var width = ActualWidth; var height = ActualHeight;
        // Before the first real sizing there is nothing to place; SizeChanged calls again later.
        if (width <= 0 || height <= 0)
            return;
        var band = _bands.LayoutHeight(height);
        var scale = FloatingLayout.Scale(band);
        var diameter = FloatingLayout.TileWidth(scale);
        var gap = 18d * scale;
        var visible = _session.FloatingTiles;
        var range = FloatingLayout.RangeOf(0, visible.Count, width, band);
        // The number of placeholders drawn, for example a range of 2..7 gives 5.
        var count = range.End.Value - range.Start.Value;
        var overflows = FloatingLayout.MaximumOffset(visible.Count, width, band) > 0;
        var rowWidth = FloatingLayout.RowWidth(count, scale);
        // If the row overflows it starts at 28; otherwise it is centered but never closer than 28,
        // so width 600 with rowWidth 300 gives 150, while rowWidth 580 gives 10, raised to 28.
        var left = overflows ? 28d : Math.Max(28d, (width - rowWidth) / 2);
        // Placeholders are rebuilt from scratch on every layout.
        _bubbles.Children.Clear();
        for (var i = 0; i < count; i += 1)
        {
            var avatar = new Ellipse { Width = diameter, Height = diameter, Fill = WebPaint.Brush(Colors.DeepIndigo.Base) };
            // With diameter 40 and scale 1 the gap is 18, so the step between placeholders is 58.
            Canvas.SetLeft(avatar, left + i * (diameter + gap));
            Canvas.SetTop(avatar, BubbleTopOffset);
            _bubbles.Children.Add(avatar);
        }
        var locked = _session.IsFloatingLocked;
        _chat.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        _events.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        // Measuring with unlimited space fills DesiredSize with the natural button width used for
        // centering below.
        _chat.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        _events.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_chat, (width - _chat.DesiredSize.Width) / 2);
        Canvas.SetTop(_chat, ChromeInset);
        var bandHeight = band;
        Canvas.SetLeft(_events, (width - _events.DesiredSize.Width) / 2);
        // This is band minus 52, so a band of 200 puts the button at 148.
        Canvas.SetTop(_events, bandHeight - BottomInset - 32d - BottomInset);
        Canvas.SetLeft(_field, (width - _field.Width) / 2);
        // The field is placed against the full height, not the band: height 400 gives 400 - 70 -
        // 48 = 282.
        Canvas.SetTop(_field, height - 70d - _field.Height);
        Canvas.SetLeft(_tray, (width - _tray.Width) / 2);
        // This is band minus 103 for the 52-high tray, so a band of 200 gives 97.
        Canvas.SetTop(_tray, bandHeight - BottomInset - 41d - _tray.Height);
    }

    /// <summary>
    /// Groups the delegates the owner has to supply through Callbacks.
    /// </summary>
    public sealed record Actions(
        Action OnLeave,
        Action<string> OnOpenShare,
        Action OnSwitchToFullSize,
        Action OnOpenChat,
        Action<ChatHandOff> OnChatHandOff);
}
