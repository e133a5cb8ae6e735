/*
 * Builds the roster event's island layers: a compact pressable row, an open panel with continue
 * and new-meeting controls, and a done note with a check ring. The compact and open layers each
 * take a roster event, a timer reading and roster text once, at construction. After that, their
 * Update methods refresh only the ring and the digits, and in the compact one the spoken name. In
 * the open layer, both controls go through one press path that allows only one send at a time.
 * Continue first offers the RosterAskContinue callback if one is set; otherwise each control sends
 * its outcome through RosterPress, and both controls stay disabled until that send settles. Nested
 * automation peers make the composite visuals read as single spoken items.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>
/// The roster event as a compact island layer: the ring, the title or the names, and the running time.
/// Pressing it opens the full layer.
/// </summary>
internal sealed class IslandRosterSmall : Grid
{
    private readonly IslandIcon _icon;
    private readonly TextBlock _digits;
    private readonly IslandButton _button;
    /// <summary>
    /// Kept after construction because SpokenName rebuilds the accessible name from it on every
    /// Update.
    /// </summary>
    private readonly string _words;

    public IslandRosterSmall(RosterEvent roster,
                             TimerClock.Reading reading,
                             RosterText text,
                             IslandViewer viewer,
                             IslandLayerEnvironment environment,
                             Action onOpen)
    {
        Localization str = environment.Localization;
        bool newcomer = roster.IsNewcomer;
        // The name groups are shown only when text.Names is false and the viewer is not a
        // newcomer. For example, Names false with no newcomer gives the groups, while either flag
        // true gives the plain label built from _words.
        bool named = !text.Names && !newcomer;
        // A newcomer always sees the in-progress string, even when the event has a title.
        _words = newcomer ? str["room.recording.roster.inProgress"] : text.Title;
        _icon = IslandRosterContent.Icon(roster, text, reading, large: false);
        // The digit colour set here is only the starting colour; Update repaints it from each
        // later reading.
        _digits = IslandStyle.Silent(IslandStyle.Text(reading.Display, 13, reading.IsWarning ? IslandStyle.Warning : IslandStyle.Title,
                                                      600, true, 0));
        FrameworkElement label = named ? IslandRosterContent.Groups(text, viewer, environment) : new IslandLabel(_words, environment);
        StackPanel words = IslandStyle.Row(8, label, _digits);
        StackPanel content = IslandStyle.Row(8, _icon, IslandWords.Wrap(environment, words));
        // SpokenName reads _words, so _words must be assigned before this call, as it is above.
        _button = new IslandButton("roster", IslandModel.Layer.Small, environment, IslandContent.SmallFrame(content, 6, 12),
                                   onOpen, isFirst: true, ringRadius: 12, name: SpokenName(reading));
        // Where the names are shown, the tooltip and the help text carry them in full.
        if (named)
        {
            ToolTipService.SetToolTip(_button, text.FullNames);
            AutomationProperties.SetHelpText(_button, text.FullNames);
        }
        Children.Add(_button);
    }

    /// <summary>
    /// For example, words "Standup" and display "12:04" give the name "Standup, 12:04".
    /// </summary>
    private string SpokenName(TimerClock.Reading reading) => $"{_words}, {reading.Display}";

    /// <summary>
    /// The label is never rebuilt here, so a change of title or names needs a new instance. Only
    /// the digits, the ring and the spoken name follow the reading.
    /// </summary>
    public void Update(TimerClock.Reading reading)
    {
        _digits.Text = reading.Display;
        _digits.Foreground = reading.IsWarning
            ? WebPaint.Brush(IslandStyle.Warning)
            : WebPaint.Brush(IslandStyle.Title);
        _icon.Update(reading.Progress, reading.IsWarning, IslandRosterContent.IconColour(reading));
        // The accessible name is refreshed as well so that a screen reader hears the current time
        // rather than the time at construction.
        AutomationProperties.SetName(_button, SpokenName(reading));
    }
}

/// <summary>
/// The roster event as an open island layer: the ring, the title or the names, the started line and the
/// running time; where the meeting can continue, an explanation and the continue control; always the
/// new-meeting control, and an error line for a failed press.
/// </summary>
internal sealed class IslandRosterOpen : Grid
{
    private readonly RosterEvent _event;
    private readonly IslandActions _actions;
    private readonly IslandIcon _icon;
    private readonly TextBlock _digits;
    private readonly PressButton? _continue;
    private readonly PressButton _newMeeting;
    private readonly TextBlock _error;
    /// <summary>
    /// The outcome currently being sent, or null when idle. Continue, Press and PressAsync all
    /// check it to refuse overlapping presses.
    /// </summary>
    private RosterChangePress? _pressing;

    public IslandRosterOpen(RosterEvent roster,
                            TimerClock.Reading reading,
                            RosterText text,
                            IslandViewer viewer,
                            IslandActions actions,
                            IslandLayerEnvironment environment)
    {
        _event = roster;
        _actions = actions;
        Localization str = environment.Localization;
        bool newcomer = roster.IsNewcomer;
        bool canContinue = roster.CanContinue;
        // The width is capped at 400: a FitWidth of null or 500 gives 400, and a FitWidth of 320
        // gives 320.
        double width = Math.Min(400, environment.FitWidth ?? 400);
        Width = width;
        HorizontalAlignment = HorizontalAlignment.Left;
        // A transparent brush, unlike no brush at all, makes the whole panel hit-testable.
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        AutomationProperties.SetName(this, str["room.recording.roster.name"]);

        StackPanel content = new()
        {
            Margin = new Thickness(16)
        };
        Grid row = new()
        {
            ColumnSpacing = 12
        };
        // There are three columns: the ring at its own size, the identity text taking the
        // remaining width, and the digits at their own size.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _icon = IslandRosterContent.Icon(roster, text, reading, large: true);
        _icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_icon);
        // A heading where the event is new or titled, the names otherwise; the started line below.
        StackPanel identity = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (newcomer || text.Names)
        {
            // For a newcomer, the heading shows the started line and the detail below shows the
            // joined-in-progress string. Otherwise, the heading is the title and the detail is the
            // started line.
            TextBlock heading = IslandContent.Heading(IslandStyle.Text(newcomer ? text.Started : text.Title, 15, IslandStyle.Title, 600, false, 0));
            heading.TextWrapping = TextWrapping.Wrap;
            identity.Children.Add(heading);
        }
        else
        {
            identity.Children.Add(new NamedGroups(text, viewer, environment));
        }
        TextBlock detail = IslandStyle.Text(newcomer ? str["room.recording.roster.joinedInProgress"] : text.Started,
                                            13, IslandStyle.InkSubtle, 400, false, 0);
        detail.TextWrapping = TextWrapping.Wrap;
        identity.Children.Add(detail);
        Grid.SetColumn(identity, 1);
        row.Children.Add(identity);
        // The running time, in the warning colour while the reading warns.
        _digits = IslandStyle.Silent(IslandStyle.Text(reading.Display, 13, DigitsColour(reading), 600, true, 0));
        // The digits are aligned to the top so that they stay level with the first line when the
        // identity text wraps.
        _digits.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(_digits, 2);
        row.Children.Add(_digits);
        content.Children.Add(row);

        if (canContinue)
        {
            TextBlock explanation = IslandStyle.Text(text.Explanation, 13, IslandStyle.Ink, 400, false, 0);
            (double fontSize, double lineHeight) = TaltenorFont.MacLine(MacFace.Body, 13);
            // The explanation takes the body line metrics for size 13, so its spacing follows the
            // platform body line height rather than the default.
            IslandStyle.SetLine(explanation, fontSize, lineHeight, 1);
            explanation.TextWrapping = TextWrapping.Wrap;
            // Only the top margin is replaced; the bottom margin set by IslandStyle.Text is kept.
            explanation.Margin = new Thickness(0, 10, 0, explanation.Margin.Bottom);
            content.Children.Add(explanation);
        }

        // The controls: continue only where the meeting can continue, the new meeting always.
        Grid buttons = new()
        {
            ColumnSpacing = 8,
            Margin = new Thickness(0, 14, 0, 0)
        };
        if (canContinue)
        {
            _continue = new PressButton(str["room.recording.roster.continue"], primary: false, constrained: true, environment, Continue);
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.Children.Add(_continue.Button);
        }
        // The constrained value reaches IslandButton as isFirst, so the new-meeting control takes
        // that role only when it is the sole control.
        _newMeeting = new PressButton(str["room.recording.roster.newMeeting"], primary: true, constrained: !canContinue,
                                      environment, () => Press(RosterChangePress.New));
        // With continue present, the columns are 1* and 2*, so continue gets a third of the width
        // and new meeting two thirds. Without it, new meeting fills the single column.
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(canContinue ? 2 : 1, GridUnitType.Star) });
        // The last column index is 1 when continue exists and 0 when it does not.
        Grid.SetColumn(_newMeeting.Button, buttons.ColumnDefinitions.Count - 1);
        buttons.Children.Add(_newMeeting.Button);
        content.Children.Add(buttons);

        _error = IslandStyle.Text(str["room.recording.roster.error"], 13, Web.DangerText, 400, false, 0);
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Margin = new Thickness(0, 8, 0, 0);
        // The error stays collapsed until a press fails, and each new press hides it again.
        _error.Visibility = Visibility.Collapsed;
        content.Children.Add(_error);

        Children.Add(content);
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new IslandGroupPeer(this, isHidden: null);

    private static TaltenorColor DigitsColour(TimerClock.Reading reading)
        => reading.IsWarning ? IslandStyle.Warning : IslandStyle.Title;

    /// <summary>Refreshes the ring and the digits from a new reading.</summary>
    public void Update(TimerClock.Reading reading)
    {
        _icon.Update(reading.Progress, reading.IsWarning, IslandRosterContent.IconColour(reading));
        _digits.Text = reading.Display;
        _digits.Foreground = WebPaint.Brush(DigitsColour(reading));
    }

    private void Continue()
    {
        // A press already in flight swallows the continue request entirely, including the ask
        // callback.
        if (_pressing is not null)
        {
            return;
        }
        // When an ask callback is set, only the event's At value is handed to it, and nothing is
        // sent from here. Otherwise, Continue is sent like any other outcome.
        if (_actions.RosterAskContinue is { } ask)
        {
            ask(_event.At);
        }
        else
        {
            Press(RosterChangePress.Continue);
        }
    }

    private void Press(RosterChangePress outcome)
    {
        // This does nothing while busy or when no RosterPress callback exists. The task is
        // discarded because PressAsync catches every failure itself.
        if (_pressing is null && _actions.RosterPress is { } send)
        {
            _ = PressAsync(outcome, send);
        }
    }

    /// <summary>Sends the outcome with both buttons disabled and the error hidden; a failure shows and
    /// announces the error and gives the buttons back.</summary>
    private async Task PressAsync(RosterChangePress outcome, Func<RosterChangePress, Task> send)
    {
        // This is set before the first await, so a second click arriving before the send completes
        // is already refused by the checks in Continue and Press.
        _pressing = outcome;
        SetHolding(true);
        _error.Visibility = Visibility.Collapsed;
        bool failed = false;
        try
        {
            // Any exception, whether thrown directly or from the awaited task, counts as a
            // failure. It is not rethrown.
            await send(outcome);
        }
        catch (Exception)
        {
            failed = true;
        }
        // The busy state is cleared on success and on failure alike, so the controls always come
        // back.
        _pressing = null;
        SetHolding(false);
        if (!failed)
        {
            return;
        }
        _error.Visibility = Visibility.Visible;
        // The announcement is assertive so that the failure interrupts whatever is being read.
        AccessibilityAnnouncer.Announce(this, _error.Text, assertive: true);
    }

    private void SetHolding(bool holding)
    {
        _continue?.SetDisabled(holding);
        _newMeeting.SetDisabled(holding);
    }

    /// <summary>
    /// The names as one focusable field with a focus ring and a tooltip carrying them in full; read as a
    /// heading by its names.
    /// </summary>
    private sealed class NamedGroups : ContentControl
    {
        private readonly string _names;

        public NamedGroups(RosterText text, IslandViewer viewer, IslandLayerEnvironment environment)
        {
            _names = text.FullNames;
            // The field is a tab stop only while the environment is active.
            IsTabStop = environment.IsActive;
            // The system focus visuals are turned off because the FocusRing below draws the focus
            // on the field instead.
            UseSystemFocusVisuals = false;
            HorizontalAlignment = HorizontalAlignment.Left;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Padding = new Thickness(0);
            // The field is registered with the environment's focus stops alongside the layer's
            // buttons.
            environment.Stops.Add(this);

            Grid visual = new();
            ContinuousRectangle field = new();
            visual.Children.Add(field);
            StackPanel block = IslandRosterContent.Groups(text, viewer, environment);
            // The inner 2 px margin gives the field and its ring room around the names. The outer
            // -2 px margin below cancels it in the layout.
            block.Margin = new Thickness(2);
            visual.Children.Add(block);
            // The negative margin keeps the names flush with the lines around them.
            Margin = new Thickness(-2);
            Content = visual;
            new FocusRing(this, field, 14, Tokens.Colors.Accent);
            TaltenorTooltip.Attach(this, _names, TaltenorTooltip.Side.Bottom);
            AutomationProperties.SetName(this, _names);
            // The field is announced as a level-one heading named by the full names, not by the
            // truncated visual text.
            AutomationProperties.SetHeadingLevel(this, AutomationHeadingLevel.Level1);
        }

        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new NamesPeer(this);

        /// <summary>Reads as one item named by the names, with no children.</summary>
        private sealed class NamesPeer(NamedGroups owner) : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner)
        {
            private readonly NamedGroups _groups = owner;
            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Image;
            protected override string GetNameCore() => _groups._names;
            protected override IList<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer> GetChildrenCore()
                => [];
        }
    }

    /// <summary>
    /// A full-width 36 px rounded control: white on deep indigo for the primary one, the control fill
    /// otherwise. Hover goes one tint step, a press on the primary one more; a disabled control neither.
    /// </summary>
    private sealed class PressButton
    {
        private readonly bool _primary;
        private readonly ContinuousRectangle _fill;
        private bool _isHovered;
        private bool _isPressed;
        private bool _isDisabled;

        public PressButton(string title, bool primary, bool constrained, IslandLayerEnvironment environment, Action action)
        {
            _primary = primary;
            Grid frame = new()
            {
                Height = 36
            };
            // The fill starts in the resting colour, and Paint replaces its brush on each state
            // change.
            _fill = IslandShapes.Rounded(18, Rest);
            frame.Children.Add(_fill);
            TextBlock label = IslandStyle.Silent(IslandStyle.Text(title, 13, primary ? IslandStyle.White : IslandStyle.Ink, 500, false, 0));
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Margin = new Thickness(14, 0, 14, 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            frame.Children.Add(label);
            Button = new IslandButton("roster", IslandModel.Layer.Open, environment, frame,
                                      () => { if (!_isDisabled) action(); },
                                      isFirst: constrained, ringRadius: 18, name: title,
                                      pressedScale: primary ? 1 : null)
            {
                // Both controls span their column.
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            frame.HorizontalAlignment = HorizontalAlignment.Stretch;
            Button.PointerEntered += (_, _) => SetHovered(true);
            // Leaving the control or losing capture clears the pressed state, so the primary fill
            // cannot stay dark after a drag out.
            Button.PointerExited += (_, _) => { _isPressed = false; SetHovered(false); };
            Button.PointerCaptureLost += (_, _) => { _isPressed = false; SetHovered(false); };
            if (primary)
            {
                // These handlers are registered with handledEventsToo because the button may mark
                // pointer presses and releases as handled. Without it, the pressed tint would
                // never show.
                Button.AddHandler(UIElement.PointerPressedEvent,
                                  new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetPressed(true)),
                                  handledEventsToo: true);
                Button.AddHandler(UIElement.PointerReleasedEvent,
                                  new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => SetPressed(false)),
                                  handledEventsToo: true);
            }
        }

        public IslandButton Button { get; }

        /// <summary>
        /// The hover fill for the secondary control: a 22% ink tint laid over the light elevated
        /// surface.
        /// </summary>
        private static TaltenorColor Hover => Web.InkAlpha(0.22).OnLight(Tokens.Light.Elevated);

        private TaltenorColor Rest => _primary ? Tokens.Colors.DeepIndigo.Base : IslandStyle.Control;

        /// <summary>Held fast while an outcome is being performed; a disabled control raises no hover,
        /// press or action.</summary>
        public void SetDisabled(bool disabled)
        {
            _isDisabled = disabled;
            Button.IsEnabled = !disabled;
            Paint();
        }

        private void SetHovered(bool hovered)
        {
            // Hover is recorded even while disabled; Paint ignores it until the control is enabled
            // again.
            _isHovered = hovered;
            Paint();
        }

        private void SetPressed(bool pressed)
        {
            // A press that starts while disabled is dropped rather than stored, so it cannot show
            // once the control is enabled.
            _isPressed = pressed && !_isDisabled;
            Paint();
        }

        private void Paint()
        {
            // For the primary control, pressed wins over hovered, so hovered and pressed together
            // give the Dark shade. The secondary control has only a hover state. A disabled
            // control always paints its resting colour.
            bool live = !_isDisabled;
            TaltenorColor fill = _primary
                ? live && _isPressed ? Tokens.Colors.DeepIndigo.Dark
                    : live && _isHovered ? Tokens.Colors.DeepIndigo.Light
                    : Tokens.Colors.DeepIndigo.Base
                : live && _isHovered ? Hover
                    : IslandStyle.Control;
            _fill.Fill = WebPaint.Brush(fill);
        }
    }
}

/// <summary>A done note: a full check ring and one line of text in a 36 px frame, read as the text
/// alone.</summary>
internal static class IslandRosterDone
{
    public static FrameworkElement Make(string text, IslandLayerEnvironment environment)
    {
        // The check ring is drawn full (ring 1) in the success colour.
        IslandIcon icon = new(TaltenorIcon.Check, size: 24, glyphSize: 13, colour: IslandStyle.Success,
                              ring: 1, ringMotion: EventRingView.RingMotion.Poll);
        StackPanel row = IslandStyle.Row(8, icon, IslandWords.Wrap(environment, new IslandLabel(text, environment)));
        // One spoken item for the glyph and the text together.
        SpokenFrame phrase = new()
        {
            Height = 36
        };
        // The row is centred vertically within the fixed 36 px frame and inset 6 px on the left
        // and 12 px on the right.
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Margin = new Thickness(6, 0, 12, 0);
        phrase.Children.Add(row);
        // The spoken peer reads this name, so the text is announced once for the whole frame.
        AutomationProperties.SetName(phrase, text);
        return phrase;
    }

    /// <summary>A frame that reads as one item, so the glyph and the text read as the one thing said.</summary>
    private sealed class SpokenFrame : Grid
    {
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new SpokenPeer(this);

        /// <summary>
        /// The peer reports the Text control type with no children, so the icon and the label
        /// inside are not announced separately.
        /// </summary>
        private sealed class SpokenPeer(FrameworkElement owner) : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner)
        {
            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
                => Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Text;
            protected override IList<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer> GetChildrenCore()
                => [];
        }
    }
}
