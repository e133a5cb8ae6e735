/*
 * Round step button that calls its step action once on a left pointer press and again while it is
 * held. The first repeat comes after HoldDelay and later ones every HoldInterval. Enter, Space and
 * non-pointer clicks step once each. A pressed flag drives the darker fill, ink and shrink
 * animation, and a second flag keeps the Click that follows a pointer press from stepping twice.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.App.DesignSystem;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Windows.Events;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;
using Panel = Microsoft.UI.Xaml.Controls.Panel;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Taltenor.App.Windows;

/// <summary>
/// Round button that steps once on press and keeps stepping while held,
/// shrinking slightly while pressed.
/// </summary>
internal sealed class StepButton : PlainButton {
    public static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Held for one second, the button steps at the press, at 400 ms, then every 75 ms: ten steps
    /// by 1000 ms.
    /// </summary>
    public static readonly TimeSpan HoldInterval = TimeSpan.FromMilliseconds(75);
    private readonly Action _onStep;
    private readonly CircleShape _fill = new();
    private readonly IconView _glyph;
    /// <summary>
    /// The centre is half of the 36-pixel size, so the scale shrinks the button around its middle.
    /// </summary>
    private readonly ScaleTransform _scale = new() { CenterX = 18, CenterY = 18 };
    private DispatcherQueueTimer? _repeat;
    private bool _isPressed;
    private bool _pressedByPointer;

    public StepButton(TaltenorIcon glyph, string label, Action onStep) {
        _onStep = onStep;
        Width = Height = 36;

        var surface = new Grid { RenderTransform = _scale };
        surface.Children.Add(_fill);
        _glyph = new IconView(glyph, 16) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        surface.Children.Add(_glyph);
        var focusRing = new CircleShape();
        surface.Children.Add(focusRing);
        new FocusRing(this, focusRing, 18, Colors.Accent);
        Content = surface;

        AutomationProperties.SetName(this, label);
        ToolTipService.SetToolTip(this, label);

        // Registered with handledEventsToo, so these handlers run even when another handler marks
        // the pointer event handled.
        AddHandler(PointerPressedEvent, new PointerEventHandler((_, args) => {
            if (args.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Press();
        }), handledEventsToo: true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => Release()), handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => Release()), handledEventsToo: true);
        AddHandler(PointerCanceledEvent, new PointerEventHandler((_, _) => Release()), handledEventsToo: true);
        // Each key-down, auto-repeats included, steps once.
        PreviewKeyDown += (_, args) => {
            if (args.Key is not (VirtualKey.Enter or VirtualKey.Space)) return;
            _onStep();
            args.Handled = true;
        };
        Click += (_, _) => {
            // A pointer press has already stepped, so the Click it produces is swallowed to avoid
            // a double step.
            if (_pressedByPointer) {
                _pressedByPointer = false;
                return;
            }
            _onStep();
        };
        // Unloading stops any running repeat timer.
        Unloaded += (_, _) => Release();
        OnStateChanged(animate: false);
    }

    private void Press() {
        // Ignores a second press while one is active, so only one timer runs.
        if (_isPressed) return;
        _isPressed = true;
        _pressedByPointer = true;
        _onStep();
        Paint();
        _repeat?.Stop();
        _repeat = DispatcherQueue.CreateTimer();
        _repeat.Interval = HoldDelay;
        // The first tick comes after HoldDelay; the tick then shortens the interval to
        // HoldInterval for all later ticks.
        _repeat.Tick += (timer, _) => {
            timer.Interval = HoldInterval;
            _onStep();
        };
        _repeat.Start();
    }

    private void Release() {
        _repeat?.Stop();
        _repeat = null;
        // Clearing the flag is queued on the dispatcher, so a Click raised during the same release
        // still sees it and is skipped.
        if (_pressedByPointer) DispatcherQueue?.TryEnqueue(() => _pressedByPointer = false);
        // Release can arrive several times for one press (released, capture lost, unloaded); only
        // the first repaints.
        if (!_isPressed) return;
        _isPressed = false;
        Paint();
    }

    protected override void OnStateChanged(bool animate) => Paint();

    private void Paint() {
        _glyph.Token = _isPressed ? Web.Ink : Colors.Island.Ink.OnLight(Light.Text.Primary);
        _fill.SetFillColor(_isPressed
            ? Colors.Tray.Pressed.OnLight(Light.Hover)
            : Colors.Island.Control.OnLight(Light.SurfaceCardEmpty), 0);
        // Pressed state shrinks the button to 94 percent.
        var target = _isPressed ? 0.94 : 1.0;
        // No animation is started when the scale is already at its target.
        if (_scale.ScaleX == target) return;
        // Animates only once loaded; before that the scale is set directly.
        if (IsLoaded) WebPaint.AnimateScale(_scale, target, 0.12);
        else _scale.ScaleX = _scale.ScaleY = target;
    }
}
