/*
 * Draws the rail's circular recording button and manages a floating card that appears next to it.
 * RecordingLiveButton owns a RecordingIslandPopup and gives it a factory that builds a new
 * RecordingIslandCard each time the popup opens. Pointer entry or keyboard focus on the button
 * opens the popup. Leaving the button or losing focus starts a delayed close, which re-entering
 * the card or bridge cancels. While loaded, the button listens to CallSession property changes and
 * a one-second timer, both only to refresh its accessible name with the elapsed recording time.
 * Pressing the button or using a card action hides the popup before calling the session and the
 * raise callback.
 */
using System.ComponentModel;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WindowsPoint = Windows.Foundation.Point;
using VirtualKey = Windows.System.VirtualKey;
using CardPanel = Microsoft.UI.Xaml.Controls.StackPanel;

namespace Taltenor.App.Windows;

/// <summary>The rail's recording button, ported from
/// <c>RecordingLiveButton.swift</c>. Hovering shows a standalone island popup that
/// repeats the recording card with Open Consent and Allow actions;
/// pointer inspection remains passive.</summary>
internal sealed class RecordingLiveButton : Grid
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly int _maximumPeople;
    private readonly Action _onRaise;
    private readonly RecordingIslandPopup _island;
    private readonly PlainButton _button = new();
    private readonly CircleShape _fill = new();
    /// <summary>
    /// Scales the content around its centre, using the 0.5, 0.5 origin set in the constructor;
    /// Paint sets 1.04 while hovered and 1 otherwise.
    /// </summary>
    private readonly ScaleTransform _scale = new() { ScaleX = 1, ScaleY = 1 };
    /// <summary>
    /// Created on the first load and kept across unload and reload, so Attach reuses the same
    /// timer.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _timer;
    /// <summary>
    /// Stops PropertyChanged from being subscribed twice when Loaded fires again after Unloaded.
    /// </summary>
    private bool _subscribed;

    public RecordingLiveButton(CallSession session, Localization l, double size = 40,
        RecordingIslandSide side = RecordingIslandSide.Bottom, int maximumPeople = 6,
        Action? onRaise = null)
    {
        _session = session;
        _l = l;
        _maximumPeople = maximumPeople;
        // A no-op default lets Press, OpenConsent and Allow call _onRaise without null checks.
        _onRaise = onRaise ?? (static () => { });
        // The popup gets MakeCard as a factory rather than a finished card, so each opening builds
        // a fresh card bound to the session.
        _island = new(this, side, MakeCard);
        Width = size; Height = size;
        VerticalAlignment = VerticalAlignment.Center;

        Grid content = new() { Width = size, Height = size,
            RenderTransformOrigin = new WindowsPoint(0.5, 0.5), RenderTransform = _scale };
        _fill.Fill = WebPaint.Brush(Colors.Recording);
        content.Children.Add(_fill);
        content.Children.Add(new CircleShape { Stroke = WebPaint.Brush(Web.InkAlpha(0.15)),
            StrokeThickness = 0.5 });
        content.Children.Add(new IconView(TaltenorIcon.Phone, size * 0.5)
        {
            Token = Colors.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Added last, so it draws above the fill, stroke and icon; FocusRing uses it with radius
        // size / 2 to ring the circle.
        CircleShape highlight = new();
        content.Children.Add(highlight);
        _ = new FocusRing(_button, highlight, size / 2, Colors.Accent);

        _button.Content = content;
        _button.Click += (_, _) => Press();
        // Entering repaints the hover state and opens the island at once; leaving repaints but
        // closes only after the delay.
        _button.PointerEntered += (_, _) => { Paint(); _island.Show(); };
        _button.PointerExited += (_, e) =>
        {
            Paint();
            // PointerExited can fire while the pointer still lies within the button's bounds; only
            // a position outside them starts the delayed close.
            if (!RecordingIslandPopup.StillOver(_button, e)) _island.ScheduleClose();
        };
        _button.PointerCanceled += (_, _) => Paint();
        _button.GotFocus += (_, _) =>
        {
            // Only keyboard focus opens the island here, because pointer use is already covered by
            // PointerEntered.
            if (_button.FocusState == FocusState.Keyboard) _island.Show();
        };
        _button.LostFocus += (_, _) => _island.ScheduleClose();
        // Registered with handledEventsToo set to true, so Escape reaches this handler even after
        // the button has handled the key.
        _button.AddHandler(KeyDownEvent, new KeyEventHandler((_, e) =>
        {
            if (e.Key != VirtualKey.Escape || !_island.IsShown) return;
            _island.Hide();
            e.Handled = true;
        }), true);
        Children.Add(_button);

        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Sets the accessible name before loading, so the button has a label before Attach first
        // runs.
        Redraw();
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    public PlainButton Button => _button;

    private RecordingIslandCard MakeCard() => new(_session, _l, _maximumPeople,
        OpenConsent, Allow, focusable: false);

    /// <summary>
    /// Runs on every Loaded event. Removing OnTick before adding it leaves exactly one tick
    /// handler, however many times the control is loaded. The one-second interval keeps the elapsed
    /// time in the accessible name current.
    /// </summary>
    private void Attach()
    {
        if (!_subscribed)
        {
            _session.PropertyChanged += OnChanged;
            _subscribed = true;
        }
        _timer ??= DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
        Redraw();
    }

    /// <summary>
    /// Undoes Attach on Unloaded. It unsubscribes, stops the timer without discarding it, and hides
    /// any open island so the popup does not stay open once the button is unloaded.
    /// </summary>
    private void Detach()
    {
        if (_subscribed)
        {
            _session.PropertyChanged -= OnChanged;
            _subscribed = false;
        }
        _timer?.Stop();
        _island.Hide();
    }

    private void OnTick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        => Redraw();

    /// <summary>
    /// Only the recording flag and the clock start affect the label; other session properties are
    /// ignored. The island is hidden when IsRecording turns false.
    /// </summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(CallSession.IsRecording):
                if (!_session.IsRecording) _island.Hide();
                Redraw();
                break;
            case nameof(CallSession.RecordingClockStartedAt):
                Redraw();
                break;
        }
    }

    /// <summary>
    /// Only the accessible name changes here, formatted from the time elapsed since
    /// RecordingClockStartedAt; nothing visual depends on it.
    /// </summary>
    private void Redraw()
        => AutomationProperties.SetName(_button, _l.Format("room.recording.island.buttonLabel",
            RecordingTimerText.Elapsed(_session.RecordingClockStartedAt, DateTimeOffset.Now)));

    /// <summary>
    /// Reads IsHovered when called, so the enter, exit and cancel handlers each bring fill and
    /// scale in line with the current pointer state.
    /// </summary>
    private void Paint()
    {
        bool hover = _button.IsHovered;
        _fill.Fill = WebPaint.Brush(hover
            // color-mix(in srgb, white 6%, recording).
            ? RecordingIslandStyle.Mix(Colors.White, 0.06, Colors.Recording)
            : Colors.Recording);
        _scale.ScaleX = _scale.ScaleY = hover ? 1.04 : 1;
    }

    /// <summary>
    /// Hides the island first, then opens the recording dialog on the session, then invokes the
    /// raise callback.
    /// </summary>
    private void Press()
    {
        _island.Hide();
        _session.OpenRecordingDialog();
        _onRaise();
    }

    /// <summary>
    /// Follows the same order as Press, but asks the session to reopen the consent flow.
    /// </summary>
    private void OpenConsent()
    {
        _island.Hide();
        _session.ReopenRecordingConsent();
        _onRaise();
    }

    // The island's Allow button: hide it before raising so the modal opens from
    // a settled room instead of hovering over it.
    private void Allow()
    {
        // When AllowRecording returns false nothing else happens: the island stays open and the
        // callback is not raised.
        if (!_session.AllowRecording()) return;
        _island.Hide();
        _onRaise();
    }
}

/// <summary>Hover-togglable popup island ported from <c>RecordingIslandPopup</c>
/// in <c>RecordingLiveButton.swift</c>. Lives on its own Popup above the calling
/// view chain so the meeting title never gets clipped.</summary>
internal sealed class RecordingIslandPopup
{
    /// <summary>Window points reserved on each side of the card for the popup's
    /// window-scaled ambient shadow.</summary>
    public const double ShadowInset = 32;

    /// <summary>
    /// The element the island is placed against; RecordingLiveButton passes itself, so its Children
    /// include the button.
    /// </summary>
    private readonly FrameworkElement _anchor;
    private readonly RecordingIslandSide _side;
    private readonly Func<RecordingIslandCard> _makeCard;
    /// <summary>
    /// Created on the first Show and reused afterwards; Hide only closes it and clears its child.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Primitives.Popup? _popup;
    /// <summary>
    /// The card currently shown, cleared by Hide; Place does nothing while it is null.
    /// </summary>
    private RecordingIslandCard? _card;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _closeTimer;
    /// <summary>
    /// The XamlRoot content that holds the key and press handlers, or null while none are attached.
    /// </summary>
    private UIElement? _root;
    /// <summary>
    /// Stored as fields so Hide can remove the same delegate instances that Watch added.
    /// </summary>
    private readonly KeyEventHandler _onKey;
    private readonly PointerEventHandler _onPress;

    public RecordingIslandPopup(FrameworkElement anchor, RecordingIslandSide side,
        Func<RecordingIslandCard> makeCard)
    {
        _anchor = anchor;
        _side = side;
        _makeCard = makeCard;
        _onKey = (_, e) =>
        {
            if (e.Key != VirtualKey.Escape || !IsShown) return;
            Hide();
            e.Handled = true;
        };
        // Any pointer press that reaches the root content hides the island.
        _onPress = (_, _) => Hide();
    }

    public bool IsShown => _popup?.IsOpen == true;

    /// <summary>
    /// Cancels a pending close first, so re-entering the button during the delay keeps the island
    /// open. Returns early when there is no XamlRoot or the island is already shown, leaving the
    /// current card in place.
    /// </summary>
    public void Show()
    {
        CancelClose();
        if (_anchor.XamlRoot is not { } root) return;
        if (IsShown) return;

        RecordingIslandCard card = _makeCard();
        card.Background ??= new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        _card = card;
        // Re-places the popup whenever the card's size changes, because the card's height drives
        // the placement.
        card.SizeChanged += (_, _) => Place();
        // Window points reserved on the card's outer edge for the ambient shadow
        // (its extent scales with the window, so the reservation does too). The
        // wrapper's transparent bridge keeps pointer continuity from the button
        // into the card.
        const double inset = ShadowInset;
        // Has the same 342 width as the card; this 14-point strip covers the gap between button
        // and card, so crossing it does not start a close.
        Grid bridge = new() { Width = 342,
            Height = 14,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        // Padding reserves the shadow inset on three sides, but not on the side where the bridge
        // sits.
        CardPanel wrapper = new()
        {
            Padding = _side == RecordingIslandSide.Bottom
                ? new(inset, inset, inset, 0)
                : new(inset, 0, inset, inset),
        };
        // For Bottom the bridge is the wrapper's last child, otherwise its first, so it always
        // lies on the unpadded edge.
        if (_side == RecordingIslandSide.Bottom)
        {
            wrapper.Children.Add(card);
            wrapper.Children.Add(bridge);
        }
        else
        {
            wrapper.Children.Add(bridge);
            wrapper.Children.Add(card);
        }
        // The popup only takes over once its shadowed content is genuinely
        // hovered — never on mere overlap with the button.
        foreach (FrameworkElement part in new FrameworkElement[] { card, bridge })
        {
            part.PointerEntered += (_, _) => CancelClose();
            part.PointerExited += (_, e) =>
            {
                if (!StillOver(part, e)) ScheduleClose();
            };
        }

        // Light dismiss is off because Watch handles dismissal itself; with root-bounds
        // constraining off, the popup may extend past the window content.
        _popup ??= new Microsoft.UI.Xaml.Controls.Primitives.Popup
        {
            IsLightDismissEnabled = false,
            ShouldConstrainToRootBounds = false,
        };
        // The popup renders above its own XamlRoot, not the window root, so it
        // must attach to the anchor's island tree to show over the meeting
        // window's content.
        _popup.XamlRoot = root;
        _popup.Child = wrapper;
        // Offsets are set before IsOpen, so the popup opens in position; Watch then attaches the
        // dismiss handlers.
        Place();
        _popup.IsOpen = true;
        Watch(root);
    }

    /// <summary>
    /// Measures the wrapper with unbounded space to get the card's desired height and takes the
    /// anchor's top-left in window coordinates. It then asks RecordingIslandStyle.Origin for the
    /// card's top-left, given a 342-wide card. The popup is shifted by ShadowInset so the card, not
    /// the padded wrapper, lands at that point: with card.X = 100 the horizontal offset is 68.
    /// </summary>
    private void Place()
    {
        if (_popup?.Child is not FrameworkElement wrapper || _card is null
            || _anchor.XamlRoot is null) return;
        wrapper.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        double cardHeight = _card.DesiredSize.Height;
        WindowsPoint origin = _anchor.TransformToVisual(null).TransformPoint(new(0, 0));
        CGRect anchorFrame = new(origin.X, origin.Y, _anchor.ActualWidth, _anchor.ActualHeight);
        CGPoint card = RecordingIslandStyle.Origin(_side, anchorFrame,
            new(342, cardHeight));
        _popup.HorizontalOffset = card.X - ShadowInset;
        // For Bottom the top padding is subtracted as well. Otherwise the wrapper has no top
        // padding and starts at the anchor's bottom edge, which puts the bridge directly below the
        // anchor.
        _popup.VerticalOffset = _side == RecordingIslandSide.Bottom
            ? card.Y - ShadowInset
            : anchorFrame.MaxY;
    }

    /// <summary>
    /// Tests the pointer against part's own bounds, treating them as half-open: for a 40-wide part,
    /// x = 39.5 still counts as over and x = 40 does not.
    /// </summary>
    internal static bool StillOver(FrameworkElement part, PointerRoutedEventArgs args)
    {
        WindowsPoint p = args.GetCurrentPoint(part).Position;
        return p.X >= 0 && p.Y >= 0 && p.X < part.ActualWidth && p.Y < part.ActualHeight;
    }

    /// <summary>
    /// Restarts the delay on each call. Does nothing when the island is closed or the anchor has no
    /// dispatcher queue; otherwise a one-shot timer hides the island after CloseDelay.
    /// </summary>
    public void ScheduleClose()
    {
        CancelClose();
        if (!IsShown || _anchor.DispatcherQueue is not { } queue) return;
        _closeTimer = queue.CreateTimer();
        _closeTimer.Interval = RecordingIslandStyle.CloseDelay;
        _closeTimer.IsRepeating = false;
        _closeTimer.Tick += (_, _) =>
        {
            // A child of the anchor that holds keyboard focus keeps the island open.
            if (_anchor is Panel panel && panel.Children.OfType<Control>()
                .Any(control => control.FocusState == FocusState.Keyboard)) return;
            Hide();
        };
        _closeTimer.Start();
    }

    /// <summary>
    /// Stopping and dropping the timer prevents a stale tick from hiding an island that was
    /// re-entered.
    /// </summary>
    private void CancelClose()
    {
        _closeTimer?.Stop();
        _closeTimer = null;
    }

    /// <summary>
    /// Can be called while already hidden, since each step checks for null first. Clearing the
    /// popup's child and _card makes the next Show build a new card, and removing the root handlers
    /// stops presses from reaching _onPress.
    /// </summary>
    public void Hide()
    {
        CancelClose();
        if (_popup is not null)
        {
            _popup.IsOpen = false;
            _popup.Child = null;
        }
        _card = null;
        if (_root is not null)
        {
            _root.RemoveHandler(UIElement.KeyDownEvent, _onKey);
            _root.RemoveHandler(UIElement.PointerPressedEvent, _onPress);
            _root = null;
        }
    }

    private void Watch(XamlRoot root)
    {
        // Attaches once per opening: returns if handlers already sit on a root, or if the root has
        // no content.
        if (_root is not null || root.Content is not { } content) return;
        _root = content;
        // Escape closes the island wherever focus sits. A press — on the island
        // included — dismisses it first, so the click's action runs against
        // settled content.
        content.AddHandler(UIElement.KeyDownEvent, _onKey, true);
        content.AddHandler(UIElement.PointerPressedEvent, _onPress, true);
    }
}

/// <summary>The island card itself: the recording title and room name beside the
/// timer chip, above the shared recording summary.</summary>
internal sealed class RecordingIslandCard : Grid
{
    private readonly Localization _l;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock _title;

    public RecordingIslandCard(CallSession session, Localization l, int maximumPeople,
        Action onOpenConsent, Action? onAllow, bool focusable)
    {
        _l = l;
        // This fixed width matches the 342 that RecordingIslandPopup uses for the bridge and for
        // placement.
        Width = 342;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // Two stacked rounded rectangles of radius 30: the first carries the fill and shadow, and
        // the second, drawn above it, the 1-point edge stroke.
        Children.Add(new ContinuousRectangle
        {
            Radius = 30,
            Fill = WebPaint.Brush(IslandStyle.Fill),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.55), 15, 0, 10),
        });
        Children.Add(new ContinuousRectangle
        {
            Radius = 30,
            Stroke = WebPaint.Brush(IslandStyle.Edge), StrokeThickness = 1,
        });

        CardPanel content = new() { Spacing = 12, Padding = new(18, 16, 18, 18) };
        Grid header = new() { ColumnSpacing = 12 };
        // The star column gives the titles whatever width the auto-sized chip leaves, so a long
        // title is trimmed rather than squeezing the chip.
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // Starts empty; Redraw fills in the localized title.
        _title = WebSurfaces.Text("", MacFace.Nunito, 16,
            RecordingIslandStyle.Title, weight: 700);
        _title.TextTrimming = TextTrimming.CharacterEllipsis;    // Swift .truncationMode(.tail)
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level2);
        CardPanel titles = new() { Spacing = 2 };
        titles.Children.Add(_title);
        titles.Children.Add(new RecordingRoomName(session, RecordingSummaryVariant.Standard));
        header.Children.Add(titles);
        RecordingTimerChip chip = new(session, l, RecordingSummaryVariant.Standard,
            onOpenConsent, focusable)
        {
            VerticalAlignment = VerticalAlignment.Top,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(chip, 1);
        header.Children.Add(chip);
        content.Children.Add(header);
        content.Children.Add(new RecordingSummaryBody(session, l, RecordingSummaryVariant.Standard,
            maximumPeople, onAllow, focusable));
        Children.Add(content);

        Redraw();
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    /// <summary>
    /// Sets the title text and reuses it as the card's accessible name; it is called once directly
    /// and also handed to LocalizationEnvironment.Follow.
    /// </summary>
    private void Redraw()
    {
        _title.Text = _l["room.recording.island.title"];
        AutomationProperties.SetName(this, _title.Text);
    }

    // The island card is an AX group labelled from its localized recording title.
    protected override AutomationPeer OnCreateAutomationPeer() => new CardPeer(this);

    private sealed class CardPeer : FrameworkElementAutomationPeer
    {
        public CardPeer(RecordingIslandCard owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Group;
        /// <summary>
        /// Reporting a control element keeps the group in the automation control view, not only in
        /// the raw view.
        /// </summary>
        protected override bool IsControlElementCore() => true;
    }
}
