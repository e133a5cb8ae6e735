/*
 * Three WinUI controls show a call's recording state from a CallSession: a clickable chip with the
 * elapsed recording counter, a line with the room name, and a body with the participant avatars
 * and a recording consent warning. Each control builds its text in a Redraw method, and each
 * constructor calls Redraw once so text is present before the control loads. The chip redraws once
 * a second from a dispatcher timer that is started on Loaded and stopped on Unloaded. The other
 * two subscribe to the session's PropertyChanged on Loaded and unsubscribe on Unloaded, with a
 * flag so repeated Loaded events never add a second handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Microsoft.UI.Xaml.Automation.Peers;
using TextElement = Taltenor.App.DesignSystem.TextElement;

namespace Taltenor.App.Windows;

/// <summary>
/// The recording chip: the elapsed recording counter in a capsule, a recording-coloured edge
/// shown on hover, and a tooltip that explains the recording.
/// </summary>
sealed class RecordingTimerChip : PlainButton
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly TextBlock _text;
    private readonly TaltenorTooltip _tooltip;
    /// <summary>
    /// Created on the first Loaded and reused when the chip is attached again; it stays null until
    /// then, which is why Unloaded stops it with a null check.
    /// </summary>
    private DispatcherQueueTimer? _timer;
    private readonly CapsuleShape _edge = new() { StrokeThickness = 1 };

    public RecordingTimerChip(CallSession session, Localization l, RecordingSummaryVariant variant, Action onPress, bool focusable)
    {
        _session = session;
        _l = l;
        // The Overlay variant gets the compact 24-pixel height, 12-point text and 10-pixel side
        // margins; every other variant gets 32, 16 and 12.
        var main = variant == RecordingSummaryVariant.Overlay;
        var height = main ? 24 : 32;
        // One flag controls both keyboard tab stops and focus taken on click, so a non-focusable
        // chip can still be clicked without taking focus.
        IsTabStop = focusable;
        AllowFocusOnInteraction = focusable;
        var grid = new Grid { Height = height };
        grid.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(RecordingIslandStyle.ChipFill(variant)) });
        _edge.Stroke = WebPaint.Brush(Colors.Recording);
        _edge.Visibility = Visibility.Collapsed;
        grid.Children.Add(_edge);
        _text = WebSurfaces.Text("", MacFace.Nunito, main ? 12 : 16, RecordingIslandStyle.ChipText, 600);
        _text.TextTrimming = TextTrimming.None;
        _text.VerticalAlignment = VerticalAlignment.Center;
        _text.Margin = new Thickness(main ? 10 : 12, 0, main ? 10 : 12, 0);
        // Tabular numerals give each digit the same width, so the capsule does not change width as
        // the counter ticks.
        Typography.SetNumeralAlignment(_text, FontNumeralAlignment.Tabular);
        // The chip covers the timer with its own identical phrase.
        AutomationProperties.SetAccessibilityView(_text, AccessibilityView.Raw);
        grid.Children.Add(_text);
        // The ring shape is added last, so it draws above the fill, edge and text; FocusRing
        // receives half the chip height, 12.0 or 16.0.
        var ringShape = new CapsuleShape();
        grid.Children.Add(ringShape);
        new FocusRing(this, ringShape, height / 2.0, Colors.Accent);
        Content = grid;
        Click += (_, _) => onPress();
        PointerEntered += (_, _) => _edge.Visibility = Visibility.Visible;
        PointerExited += (_, _) => _edge.Visibility = Visibility.Collapsed;
        // The tooltip starts empty; Redraw fills it on the same pass that sets the counter.
        _tooltip = TaltenorTooltip.Attach(this, "", TaltenorTooltip.Side.Bottom);
        _tooltip.OverWindowedPopups = true;
        Loaded += (_, _) =>
        {
            // Reinstating the timer on Loaded keeps the clock running after the chip is reattached.
            _timer ??= DispatcherQueue.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(1);
            // Removing the handler before adding it keeps exactly one OnTick attached, since
            // Loaded can fire more than once for the same chip.
            _timer.Tick -= OnTick;
            _timer.Tick += OnTick;
            _timer.Start();
            Redraw();
        };
        // Stopping rather than discarding the timer lets the next Loaded restart the same
        // instance.
        Unloaded += (_, _) => _timer?.Stop();
        Redraw();
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    private void OnTick(DispatcherQueueTimer _, object __) => Redraw();

    private void Redraw()
    {
        // The whole phrase is rebuilt from the session's clock start and the current time on every
        // tick, so no elapsed count is stored between ticks.
        var text = RecordingTimerText.Text(_l["room.recording.indicator"],
            _session.RecordingClockStartedAt, DateTimeOffset.Now);
        var tip = _l["room.recording.consent.badgeTooltip"];
        _text.Text = text;
        _tooltip.Text = tip;
        // The automation name joins the counter and the tooltip, because the text block itself is
        // hidden from the automation tree.
        AutomationProperties.SetName(this, text + ". " + tip);
    }
}

/// <summary>
/// The room name under the row, hidden outright when it is absent so no blank line is left.
/// </summary>
sealed class RecordingRoomName : ContentControl
{
    private readonly CallSession _session;
    private readonly TextBlock _text;
    /// <summary>
    /// Tracks whether OnChanged is attached to the session, so Loaded and Unloaded stay balanced
    /// however often they fire.
    /// </summary>
    private bool _subscribed;

    public RecordingRoomName(CallSession session, RecordingSummaryVariant variant)
    {
        _session = session;
        // Here the Expanded variant picks the larger 16-point text; every other variant uses 13.
        var main = variant == RecordingSummaryVariant.Expanded;
        _text = WebSurfaces.Text("", MacFace.Nunito, main ? 16 : 13, RecordingIslandStyle.Subtle, 400);
        _text.TextTrimming = TextTrimming.CharacterEllipsis;
        _text.HorizontalAlignment = HorizontalAlignment.Left;
        Content = _text;
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Loaded += (_, _) =>
        {
            if (!_subscribed) { _session.PropertyChanged += OnChanged; _subscribed = true; }
            Redraw();
        };
        // Detaching on Unloaded means a removed control is no longer referenced by the session's
        // event or redrawn by it.
        Unloaded += (_, _) =>
        {
            if (!_subscribed) return;
            _session.PropertyChanged -= OnChanged;
            _subscribed = false;
        };
        Redraw();
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Only the room name affects this control; other session changes are ignored.
        if (args.PropertyName == nameof(CallSession.RecordingRoomName)) Redraw();
    }

    private void Redraw()
    {
        var name = _session.RecordingRoomName;
        _text.Text = name ?? "";
        // Both null and empty names collapse the control, so it takes no vertical space.
        Visibility = string.IsNullOrEmpty(name) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>
/// The participant row and the recording warning. The participant AvatarStack is rebuilt
/// whenever the participants change; the warning, with its Allow recording action and its
/// error line, shows until the recording has been allowed.
/// </summary>
sealed class RecordingSummaryBody : StackPanel
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly RecordingSummaryVariant _variant;
    private readonly int _maximumPeople;
    private readonly bool _focusable;
    private readonly double _textSize;
    private readonly StackPanel _people = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly TextBlock _peopleLabel;
    private readonly StackPanel _warning;
    private readonly TextBlock _warningText;
    private readonly WebButton _allow;
    private readonly TextBlock _error;
    private AvatarStack? _stack;
    /// <summary>
    /// Key of the participant list the current AvatarStack was built from; setting it to null
    /// forces the next Redraw to rebuild.
    /// </summary>
    private string? _stackKey;
    /// <summary>
    /// Seeded from the session at construction, so a failure that already exists when the body is
    /// created is not announced.
    /// </summary>
    private bool _wasFailed;
    private bool _subscribed;

    public RecordingSummaryBody(CallSession session, Localization l, RecordingSummaryVariant variant,
        int maximumPeople, Action onAllow, bool focusable)
    {
        _session = session;
        _l = l;
        _variant = variant;
        _maximumPeople = maximumPeople;
        _focusable = focusable;
        var main = variant == RecordingSummaryVariant.Expanded;
        _textSize = main ? 16 : 13;
        Spacing = main ? 20 : 12;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        // Line reads _textSize, so these blocks can only be built after the text size is set
        // above.
        _peopleLabel = Line("", RecordingIslandStyle.Subtle);
        _peopleLabel.VerticalAlignment = VerticalAlignment.Center;
        _people.Children.Add(_peopleLabel);
        Children.Add(_people);

        _warning = new StackPanel { Spacing = 8 };
        var warningLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        warningLine.Children.Add(new IconView(TaltenorIcon.ExclamationmarkTriangle, main ? 18 : _textSize)
        {
            Token = RecordingIslandStyle.Warning,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _warningText = Line("", RecordingIslandStyle.Warning, 600);
        _warningText.VerticalAlignment = VerticalAlignment.Center;
        warningLine.Children.Add(_warningText);
        // The banner wraps the icon and the warning text; its own Text is kept in step in Redraw.
        var banner = new TextElement { Source = _warningText };
        banner.Children.Add(warningLine);
        _warning.Children.Add(banner);

        _allow = new WebButton
        {
            Variant = WebButtonVariant.Primary,
            Size = main ? WebControlSize.Md : WebControlSize.Sm,
            SpinsWhileLoading = true,
            Localization = l,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsTabStop = focusable,
            AllowFocusOnInteraction = focusable,
        };
        // The body only forwards the press; it shows progress and failure when the session reports
        // RecordingConsent changes.
        _allow.Pressed += onAllow;
        _warning.Children.Add(_allow);

        _error = Line("", RecordingIslandStyle.Error, wraps: true);
        _warning.Children.Add(_error);
        Children.Add(_warning);

        _wasFailed = session.RecordingConsent.AllowFailed;
        Loaded += (_, _) =>
        {
            if (!_subscribed) { _session.PropertyChanged += OnChanged; _subscribed = true; }
            Redraw();
        };
        Unloaded += (_, _) =>
        {
            if (!_subscribed) return;
            _session.PropertyChanged -= OnChanged;
            _subscribed = false;
        };
        Redraw();
        // A language change forces the AvatarStack to rebuild so its names follow.
        LocalizationEnvironment.Follow(this, l, () => { _stackKey = null; Redraw(); });
    }

    /// <summary>
    /// Line height is fixed at 1.4 times the text size, e.g. 13 gives 18.2 and 16 gives 22.4, so
    /// wrapped error lines keep even spacing.
    /// </summary>
    private TextBlock Line(string text, TaltenorColor colour, int weight = 400, bool wraps = false)
    {
        var block = WebSurfaces.Text(text, MacFace.Nunito, _textSize, colour, weight, wraps);
        block.HorizontalAlignment = HorizontalAlignment.Left;
        block.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        block.LineHeight = _textSize * 1.4;
        return block;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Any property name outside these four, including null, causes no redraw.
        switch (args.PropertyName)
        {
            case nameof(CallSession.Participants):
            case nameof(CallSession.RecordingConsentAnswer):
            case nameof(CallSession.RecordingConsent):
            case nameof(CallSession.RecordingRoomName):
                Redraw();
                break;
        }
    }

    private void Redraw()
    {
        _peopleLabel.Text = _l["room.recording.island.participants"];
        // Two participants give a key of two lines joined by a newline, each holding Id, Name,
        // AvatarUrl and gradient Id separated by tabs; a change to only one avatar URL alters the
        // key and rebuilds the row.
        var people = _session.Participants.Select(AvatarStackPerson.Of).ToList();
        // Every named property, not the identity alone, settles whether the row is current.
        var key = string.Join("\n", people.Select(person =>
            "" + person.Id + '\t' + person.Name + '\t' + person.AvatarUrl + '\t' + person.Gradient.Id));
        if (key != _stackKey)
        {
            _stackKey = key;
            // The old stack is removed before a new one is made, and an empty participant list
            // leaves the label alone with no stack.
            if (_stack != null) _people.Children.Remove(_stack);
            _stack = people.Count == 0 ? null : new AvatarStack(_l, people, isDialog: _variant == RecordingSummaryVariant.Expanded, maximum: _maximumPeople, ring: RecordingIslandStyle.Ring(_variant), focusable: _focusable);
            if (_stack != null) _people.Children.Add(_stack);
        }

        var consent = _session.RecordingConsent;
        // The warning hides only for an Agreed answer; every other answer keeps it visible.
        _warning.Visibility = _session.RecordingConsentAnswer == RecordingConsentAnswer.Agreed ? Visibility.Collapsed : Visibility.Visible;
        _warningText.Text = _l["room.recording.island.notRecorded"];
        // Children[0] is the banner added first to the warning panel, so its text follows the
        // warning line on each redraw.
        if (_warning.Children[0] is TextElement banner) banner.Text = _warningText.Text;
        _allow.Title = _l["room.recording.island.allow"];
        // While a consent request is in flight the button spins and is disabled, so it cannot be
        // pressed a second time.
        _allow.IsLoading = consent.IsAllowing;
        _allow.IsEnabled = !consent.IsAllowing;
        _error.Text = _l["room.recording.consent.error"];
        _error.Visibility = consent.AllowFailed ? Visibility.Visible : Visibility.Collapsed;
        // Only the transition into failure is announced, so a repeated failure stays silent.
        if (consent.AllowFailed && !_wasFailed) AccessibilityAnnouncer.Announce(this, _error.Text, assertive: true);
        // Recorded after the announcement check, so the next redraw compares against this pass's
        // state.
        _wasFailed = consent.AllowFailed;
    }
}
