/*
 * A 40-unit stage button that toggles an events tray model and, while the model's phase is not
 * Closed, hosts an EventsTray inside a zero-sized canvas overlay placed above itself. Sync mirrors
 * the model into the button state, creates or removes the tray, and starts or stops a root-level
 * press handler that closes the tray on a left press outside both the button and the tray.
 * PlaceTray repositions the tray on every layout pass and tray resize. Chip, Start and StartPoll
 * turn tray actions into session calls; Finish closes the tray on success or hands a busy event's
 * id to the island callback.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>The stage button that opens the card for starting shared timers
/// and polls, and holds that card above itself while it is presented.</summary>
sealed class EventsButton : Grid
{
    public const double Size = 40;

    readonly CallSession _session;
    readonly Localization _l;
    readonly EventsTrayModel _model;
    readonly EventsTrayPlacement _placement;
    readonly Action<string?> _onOpenInIsland;
    readonly GlassControlButton _button;
    // Holds the tray above the button while presented; the button stays in
    // its slot.
    readonly Canvas _overlay = new()
    {
        Width = 0,
        Height = 0,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    EventsTray? _tray;
    /// <summary>
    /// The last FocusButtonSerial acted on; seeding it from the model keeps a serial set before
    /// construction from stealing focus, so only a later change focuses the button.
    /// </summary>
    int _focusButtonSerial;
    /// <summary>
    /// The root element the press handler is attached to; non-null means watching, and keeping it
    /// lets removal target the same element even if XamlRoot content changes.
    /// </summary>
    UIElement? _clickRoot;
    // A card that is already open when the button is built arrives still; one
    // opened later runs the opening animation.
    bool _isFirstSync = true;
    /// <summary>
    /// Cached so AddHandler and RemoveHandler receive the same delegate instance; a fresh lambda
    /// each time would never be removed.
    /// </summary>
    PointerEventHandler? _clickHandler;

    public EventsButton(
        CallSession session, Localization l, EventsTrayModel model, EventsTrayPlacement placement,
        Action<string?> onOpenInIsland)
    {
        _session = session;
        _l = l;
        _model = model;
        _placement = placement;
        _onOpenInIsland = onOpenInIsland;
        _focusButtonSerial = model.FocusButtonSerial;

        Width = Height = Size;

        _button = new GlassControlButton(TaltenorIcon.Timer, l["room.events.start"], Size, isSquare: false, localization: l);
        _button.Click += (_, _) => _model.Toggle();
        Children.Add(_button);
        Children.Add(_overlay);

        // Runs before load so an already open tray is built while _isFirstSync is still true and
        // appears without the opening animation.
        Sync();
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once.
            _model.PropertyChanged -= OnModelChanged;
            _model.PropertyChanged += OnModelChanged;
            _session.PropertyChanged -= OnSessionChanged;
            _session.PropertyChanged += OnSessionChanged;
            Sync();
        };
        Unloaded += (_, _) =>
        {
            // Unloaded can arrive after the element has been loaded again elsewhere; in that case
            // the subscriptions stay.
            if (IsLoaded)
            {
                return;
            }
            _model.PropertyChanged -= OnModelChanged;
            _session.PropertyChanged -= OnSessionChanged;
            StopWatchingClicks();
        };
        // LayoutUpdated fires for layout anywhere in the tree, so PlaceTray only writes values
        // that differ, which keeps it from feeding further layout passes.
        LayoutUpdated += (_, _) => PlaceTray();
    }

    public GlassControlButton Button => _button;

    void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(EventsTrayModel.FocusButtonSerial) &&
            _model.FocusButtonSerial != _focusButtonSerial)
        {
            _focusButtonSerial = _model.FocusButtonSerial;
            _button.Focus(FocusState.Programmatic);
        }
        if (args.PropertyName == nameof(EventsTrayModel.Phase))
        {
            Sync();
        }
    }

    void OnSessionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(CallSession.IsStartingTimer) or nameof(CallSession.IsStartingPoll))
        {
            _tray?.SetStarting(_session.IsStartingTimer, _session.IsStartingPoll);
        }
    }

    void Sync()
    {
        _button.IsActive = _model.IsOpen;
        _button.IsExpanded = _model.IsOpen;

        // The tray lives while Phase is not Closed, whereas the active state and click watching
        // follow IsOpen, so the two can differ.
        if (_model.Phase != EventsTrayModel.TrayPhase.Closed && _tray is null)
        {
            _tray = new EventsTray(
                _model,
                _l,
                kind => Chip(kind),
                () => Start(),
                () => StartPoll(),
                WindowWidth,
                _session.IsStartingTimer,
                _session.IsStartingPoll,
                introduce: !_isFirstSync);
            // The tray's size is reported to the model, which passes it on to
            // whatever sizes the window.
            _tray.OnSize = size => _model.OnSizeChange?.Invoke(new CGSize(size.Width, size.Height));
            _tray.SizeChanged += (_, _) => PlaceTray();
            _overlay.Children.Add(_tray);
            // Raises this button above its siblings so the tray, which overhangs the button's
            // bounds, draws on top of them.
            Canvas.SetZIndex(this, 10);
        }
        else if (_model.Phase == EventsTrayModel.TrayPhase.Closed && _tray is not null)
        {
            _overlay.Children.Remove(_tray);
            _tray = null;
            Canvas.SetZIndex(this, 0);
        }
        _isFirstSync = false;

        if (_model.IsOpen)
        {
            WatchClicks();
        }
        else
        {
            StopWatchingClicks();
        }
    }

    void PlaceTray()
    {
        // Before its first measure the tray has zero width; its SizeChanged handler calls back
        // here once it is sized.
        if (_tray is null || _tray.ActualWidth <= 0)
        {
            return;
        }
        double buttonMidX = ButtonMidX();
        // The last argument, 8, is passed as the margin value to the model's shift calculation
        // against the window width.
        double shift = EventsTrayModel.Shift(_tray.PanelWidth, buttonMidX, WindowWidth(), 8);
        double left = EventsTrayModel.PixelAlignedLeft(
            Size / 2 - _tray.ActualWidth / 2,
            buttonMidX - Size / 2,
            shift,
            XamlRoot?.RasterizationScale ?? 2);
        // Negative so the tray sits above the button: with a notch-tip distance of 12 and a tray
        // height of 300, top is -312.
        double top = -EventsTrayPlacements.NotchTipAboveButton(_placement) - _tray.ActualHeight;

        // Writing only changed values avoids invalidating layout on every LayoutUpdated.
        if (Canvas.GetLeft(_tray) != left)
        {
            Canvas.SetLeft(_tray, left);
        }
        if (Canvas.GetTop(_tray) != top)
        {
            Canvas.SetTop(_tray, top);
        }
        if (_tray.Shift != shift)
        {
            _tray.Shift = shift;
        }
    }

    double WindowWidth() => XamlRoot?.Content is FrameworkElement el ? el.ActualWidth : 0;

    double ButtonMidX()
    {
        var content = XamlRoot?.Content;
        if (content is null)
        {
            return 0;
        }
        // TransformToVisual throws ArgumentException when the two elements do not share a visual
        // tree; the midpoint then falls back to 0.
        try
        {
            return TransformToVisual(content).TransformPoint(new(Size / 2, 0)).X;
        }
        catch (ArgumentException)
        {
            return 0;
        }
    }

    void WatchClicks()
    {
        if (_clickRoot is not null)
        {
            return;
        }
        var content = XamlRoot?.Content;
        if (content is null)
        {
            return;
        }
        _clickRoot = content;
        // handledEventsToo lets presses that other controls already handled still close the tray.
        content.AddHandler(UIElement.PointerPressedEvent, ClickHandler, handledEventsToo: true);
    }

    void StopWatchingClicks()
    {
        _clickRoot?.RemoveHandler(UIElement.PointerPressedEvent, ClickHandler);
        _clickRoot = null;
    }

    PointerEventHandler ClickHandler => _clickHandler ??= new PointerEventHandler((_, args) =>
    {
        if (!_model.IsOpen)
        {
            return;
        }
        // Only a left-button press closes the tray; moves, releases and other buttons are ignored.
        if (args.GetCurrentPoint(this).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed)
        {
            return;
        }
        // The button occupies 0..Size on both axes in its own coordinates.
        bool overButton = new global::Windows.Foundation.Rect(0, 0, Size, Size).Contains(args.GetCurrentPoint(this).Position);
        bool overTray = _tray?.Contains(args.GetCurrentPoint(_tray).Position) ?? false;
        if (!overButton && !overTray)
        {
            // Focus is not moved back, so it stays where the user pressed.
            _model.Close(refocus: false);
        }
    });

    void Chip(SharedEventKind kind)
    {
        // If an event of this kind is already running, the chip opens that event in the island
        // instead of showing its setup.
        var busy = RoomEventsBusy.Find(_session.SharedRoomEvents, kind, _session.ServerNowMs);
        if (busy is not null)
        {
            ShowInIsland(busy.Id);
            return;
        }
        if (!EventsTray.IsAvailable(kind))
        {
            return;
        }
        if (kind == SharedEventKind.Timer)
        {
            _model.ShowTimerSetup();
        }
        else
        {
            _model.ShowPollSetup();
        }
    }

    async void Start()
    {
        // The IsStartingTimer check stops a second start while an earlier one is still awaited.
        if (!_model.Field.CanStart || _session.IsStartingTimer)
        {
            return;
        }
        Finish(await _session.StartTimerAsync(_model.Field.TotalMs));
    }

    async void StartPoll()
    {
        var draft = _model.Poll;
        if (!draft.CanStart || _session.IsStartingPoll)
        {
            return;
        }
        // Inputs are read before the await, so later edits to the draft do not change this
        // request.
        var (title, options) = draft.Input;
        Finish(await _session.StartPollAsync(title, options));
    }

    void Finish(EventStartOutcome outcome)
    {
        // Outcomes other than Started and Busy leave the tray open as it is.
        switch (outcome)
        {
            case EventStartOutcome.Started:
                _model.Close(refocus: true);
                break;
            case EventStartOutcome.Busy busy:
                ShowInIsland(busy.EventId);
                break;
        }
    }

    void ShowInIsland(string? id)
    {
        _model.Close(refocus: false);
        // The tray closes even when there is no id to open.
        if (id is not null)
        {
            _onOpenInIsland(id);
        }
    }
}
