using System;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Taltenor.App.Windows;

/// <summary>
/// A timer on the island. It ticks once a second, on the second, while it is shown,
/// and stops the moment it is unloaded.
///
/// Kept realtime: remaining and finished are read from the clock rather than counted
/// in the view, so a timer knows how long it has left whenever it is shown and a
/// late tick cannot freeze the number.
/// </summary>
sealed class IslandTimerContent : Grid, IIslandContent
{
    /// <summary>
    /// Static and shared by every timer. When false, no instance ever starts a tick, and the
    /// display changes only through TryUpdate.
    /// </summary>
    public static bool Ticks { get; set; } = true;

    TimerEvent _timer;
    IslandViewer _viewer;
    readonly IslandTimerSmall _small;
    readonly IslandTimerOpen _open;
    DispatcherQueueTimer _tick;

    /// <summary>
    /// Only one of _small and _open is built, chosen by isOpen. The other stays null, which is why
    /// every call on them is null-conditional.
    /// </summary>
    public IslandTimerContent(
        TimerEvent timer, bool isOpen, IslandViewer viewer,
        IslandActions actions, IslandLayerEnvironment environment, Action onOpen, Action onFold)
    {
        _timer = timer;
        _viewer = viewer;

        var reading = Read();
        if (isOpen)
        {
            _open = new IslandTimerOpen(timer, reading, actions, environment, onFold);
            Children.Add(_open);
        }
        else
        {
            _small = new IslandTimerSmall(timer, reading, environment, onOpen);
            Children.Add(_small);
        }

        // Only a running timer gets a tick; a paused or finished one is shown once, from the
        // reading taken at construction.
        Loaded += (_, _) =>
        {
            // Unloading stops the tick; start it again when the island is shown.
            if (Ticks && _timer.State is TimerEvent.TimerState.Running running)
                Start(running.EndsAt);
        };
        Unloaded += (_, _) => _tick?.Stop();
    }

    public bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer)
    {
        // Refusing forces a rebuild. That is needed when the pause state flips, because the small
        // view's word and icon colour and the open view's pause button are fixed when they are
        // built.
        if (roomEvent is not RoomEvent.Timer { Event: var timer } || timer.Id != _timer.Id
            || timer.By != _timer.By || IsPaused(timer) != IsPaused(_timer))
            return false;
        _timer = timer;
        _viewer = viewer;

        _open?.SetTimer(timer);
        // Restarting re-aligns the tick to the new EndsAt, for example after a minute is added.
        if (IsLoaded && Ticks && timer.State is TimerEvent.TimerState.Running running)
            Start(running.EndsAt);
        Refresh();
        return true;
    }

    /// <summary>
    /// The local clock plus the viewer's offset. Start must use the same sum or ticks fall off the
    /// second.
    /// </summary>
    TimerClock.Reading Read() => TimerClock.Read(
        _timer, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _viewer.ClockOffsetMs);

    void Start(double endsAt)
    {
        _tick?.Stop();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _viewer.ClockOffsetMs;

        // One second at a time, on the second — so the digits turn over when the sum
        // does, and not 0.9 of a second after it.
        var delay = ((endsAt - now) % 1000 + 1000) % 1000 + 5;
        // The first firing is a one-shot at that delay, and the handler then turns the same timer
        // into a repeating one-second tick.
        _tick = DispatcherQueue.CreateTimer();
        _tick.IsRepeating = false;
        _tick.Interval = TimeSpan.FromMilliseconds(delay);
        _tick.Tick += (_, _) =>
        {
            Refresh();
            _tick.IsRepeating = true;
            _tick.Interval = TimeSpan.FromSeconds(1);
            _tick.Start();
        };
        _tick.Start();
    }

    void Refresh()
    {
        // Derived from the clock every time, so a tick that arrives late cannot
        // leave the timer counting down past where it ended.
        var reading = Read();
        _small?.Update(reading);
        _open?.Update(reading);
    }

    public static bool IsPaused(TimerEvent timer) => timer.State is TimerEvent.TimerState.Paused;

    /// <summary>
    /// Large is a 44 icon with a 22 glyph, small a 24 icon with a 13 glyph.
    /// </summary>
    public static IslandIcon Icon(bool paused, TimerClock.Reading reading, bool large)
    {
        var glyph = paused ? TaltenorIcon.Pause : TaltenorIcon.Clock;
        var size = large ? 44d : 24d;
        var token = large ? 22d : 13d;

        // The ring runs continuously rather than counting down in steps, which a
        // 1-second interval would make it — a ring cannot snap to once a second the
        // way a number can, only stop.
        return new IslandIcon(glyph, size, token, IconColour(paused, reading),
            paused ? null : reading.Progress, EventRingView.RingMotion.Timer, reading.IsWarning);
    }

    /// <summary>
    /// Paused wins over warning, so a paused timer never shows the warning colour.
    /// </summary>
    public static TaltenorColor IconColour(bool paused, TimerClock.Reading reading) =>
        paused
            ? IslandStyle.InkSubtle
            : (reading.IsWarning ? IslandStyle.Warning : IslandStyle.Icon);
}

/// <summary>
/// The timer on the bar — a clock, a word for its state, and the time. Nothing else, so
/// that several timers beside a meeting's message still read at a glance rather than
/// line by line.
///
/// Whose timer it is is shown on the open island, where there is room to say it.
/// </summary>
sealed class IslandTimerSmall : Grid
{
    readonly bool _paused;
    readonly IslandIcon _icon;
    readonly TextBlock _digits;
    readonly IslandButton _button;
    readonly string _word;

    /// <summary>
    /// The paused state and its word are fixed here; a change of pause state reaches this view only
    /// through a rebuild.
    /// </summary>
    public IslandTimerSmall(
        TimerEvent timer, TimerClock.Reading reading, IslandLayerEnvironment environment, Action onOpen)
    {
        var l10n = environment.Localization;

        _paused = IslandTimerContent.IsPaused(timer);
        _word = _paused ? l10n["room.timer.paused"] : l10n["room.timer.timer"];
        _icon = IslandTimerContent.Icon(_paused, reading, false);

        _digits = IslandStyle.Silent(IslandStyle.Text(
            reading.Display, 13, reading.IsWarning ? IslandStyle.Warning: IslandStyle.Title,
            600, monospacedDigits: true));

        var content = IslandStyle.Row(8, _icon,
            IslandWords.Wrap(environment, IslandStyle.Row(8, new IslandLabel(_word, environment), _digits)));

        // The accessible name is the word, a comma and the display, kept in step by Update.
        _button = new IslandButton(timer.Id, IslandModel.Layer.Small, environment,
            IslandContent.SmallFrame(content, 6, 12), onOpen, isFirst: true, ringRadius: 12,
            name: _word + ", " + reading.Display);
        Children.Add(_button);
    }

    /// <summary>Only what changes each second — the timer itself does not move between ticks.</summary>
    public void Update(TimerClock.Reading reading)
    {
        _digits.Text = reading.Display;
        _digits.Foreground = WebPaint.Brush(reading.IsWarning ? IslandStyle.Warning : IslandStyle.Title);
        _icon.Update(reading.Progress, reading.IsWarning, IslandTimerContent.IconColour(_paused, reading));
        AutomationProperties.SetName(_button, _word + ", " + reading.Display);
    }
}

/// <summary>
/// The timer with its controls — pause or resume, add a minute, stop — and who set it
/// and for how long. When it reaches its length it says time is up in place of that,
/// so that nobody is counting.
/// </summary>
sealed class IslandTimerOpen : Grid
{
    TimerEvent _timer;
    TextBlock _byLine;
    readonly IslandActions _actions;
    readonly IslandLayerEnvironment _environment;
    readonly Action _onFold;
    /// <summary>
    /// Null until the first Update, so the constructor's call always builds content.
    /// </summary>
    bool? _finished;
    IslandIcon _icon;
    TextBlock _digits;
    IslandButton _addMinute;

    public IslandTimerOpen(TimerEvent timer, TimerClock.Reading reading,
        IslandActions actions, IslandLayerEnvironment environment, Action onFold)
    {
        _timer = timer;
        _actions = actions;
        _environment = environment;
        _onFold = onFold;
        Update(reading);
    }

    string ByLine
    {
        get
        {
            var l10n = _environment.Localization;
            // A length label of any other kind gives an empty line.
            return TimerClock.LengthLabel(_timer.DurationMs) switch
            {
                TimerClock.TimerLengthLabel.Minutes m => l10n.FormatCount(
                    "room.timer.byMinutes", m.Count, _timer.By.Name),
                TimerClock.TimerLengthLabel.Clock c => l10n.Format(
                    "room.timer.byLength", _timer.By.Name, c.Text),
                _ => "",
            };
        }
    }

    public void SetTimer(TimerEvent timer)
    {
        _timer = timer;
        // While paused, the running layout's line shows the paused word, so it is left alone.
        // _byLine is null until content is built.
        if (_byLine != null && !IslandTimerContent.IsPaused(timer))
            _byLine.Text = ByLine;
    }

    public void Update(TimerClock.Reading reading)
    {
        // When it stops being counting and becomes something to acknowledge, its whole
        // shape changes — so it is rebuilt rather than patched at the moment it arrives.
        if (_finished != reading.IsFinished)
        {
            _finished = reading.IsFinished;
            // The view holds at most one child, so swapping between running and finished is a
            // single remove and add. The new child is built from this reading, so the update below
            // is skipped.
            if (Children.Count > 0) Children.RemoveAt(0);
            Children.Add(reading.IsFinished ? TimeIsUp() : Running(reading));
            return;
        }
        // Once finished, _icon, _digits and _addMinute still point at the detached running
        // elements, so nothing past here may touch them.
        if (reading.IsFinished) return;

        var paused = IslandTimerContent.IsPaused(_timer);
        _icon?.Update(reading.Progress, reading.IsWarning, IslandTimerContent.IconColour(paused, reading));
        if (_digits != null)
        {
            _digits.Text = reading.Display;
            _digits.Foreground = WebPaint.Brush(reading.IsWarning ? IslandStyle.Warning : IslandStyle.Title);
        }
        if (_addMinute != null)
            _addMinute.IsEnabled = TimerClock.AddMinuteMs(reading.RemainingSeconds) > 0;
    }

    FrameworkElement TimeIsUp()
    {
        var l10n = _environment.Localization;

        var text = new StackPanel();
        text.Children.Add(IslandContent.Heading(IslandStyle.Text(
            l10n["room.timer.timeIsUp"], 15, IslandStyle.Title, 600)));
        _byLine = IslandStyle.Text(ByLine, 12, IslandStyle.InkSubtle);
        text.Children.Add(_byLine);

        // Where Stop sits when it is running — so acknowledging it is where the thing
        // you would have asked for next is.
        var dismiss = new IslandButton(_timer.Id, IslandModel.Layer.Open, _environment,
            IslandGhostLabel.Make(l10n["room.timer.dismiss"]), () => _actions.Dismiss?.Invoke(_timer.Id),
            isFirst: true, ringRadius: 11, accessibilityLabel: l10n["room.timer.dismiss"]);

        return IslandContent.Group(IslandContent.Pad(IslandStyle.Row(12,
            new IslandIcon(TaltenorIcon.Clock, 44, 22, ringMotion: EventRingView.RingMotion.Poll), text, dismiss)));
    }

    FrameworkElement Running(TimerClock.Reading reading)
    {
        var l10n = _environment.Localization;
        var paused = IslandTimerContent.IsPaused(_timer);

        // Replaces the fields Update patches each second, so they always point at the current
        // running layout.
        _icon = IslandTimerContent.Icon(paused, reading, true);

        _digits = IslandStyle.Text(reading.Display, 40, reading.IsWarning ? IslandStyle.Warning : IslandStyle.Title,
            600, monospacedDigits: true);
        var clock = new Grid { Height = 44 };
        _digits.VerticalAlignment = VerticalAlignment.Center;
        clock.Children.Add(_digits);

        var text = new StackPanel();
        text.Children.Add(clock);

        // While the timer is paused the line under the digits says so; otherwise it
        // names who set it and for how long.
        _byLine = IslandStyle.Text(paused ? l10n["room.timer.paused"] : ByLine, 12, IslandStyle.InkSubtle);
        text.Children.Add(_byLine);

        var pause = new IslandButton(_timer.Id, IslandModel.Layer.Open, _environment,
            Round(paused ? TaltenorIcon.Play : TaltenorIcon.Pause, 16), () =>
                _actions.TimerControl?.Invoke(_timer.Id, paused ? TimerControl.Resume : TimerControl.Pause),
            true, 18, paused ? l10n["room.timer.resume"] : l10n["room.timer.pause"]);

        var addMinute = new Grid { Height = 36 };
        addMinute.Children.Add(
            IslandShapes.Rounded(13, IslandStyle.Control));
        var label = IslandStyle.Silent(IslandStyle.Text(
            l10n["room.timer.addMinute"], 13, IslandStyle.Ink, 500));
        label.Margin = new Thickness(14, 0, 14, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        addMinute.Children.Add(label);
        // The handler re-checks IsEnabled itself rather than relying on the button to refuse a
        // disabled invocation.
        _addMinute = new IslandButton(_timer.Id, IslandModel.Layer.Open, _environment, addMinute,
            () => { if (_addMinute?.IsEnabled == true) _actions.TimerControl?.Invoke(_timer.Id, TimerControl.AddMinute); },
            isFirst: false, ringRadius: 13, accessibilityLabel: l10n["room.timer.addMinute"])
        {
            IsEnabled = TimerClock.AddMinuteMs(reading.RemainingSeconds) > 0,
        };

        var stop = new IslandButton(_timer.Id, IslandModel.Layer.Open, _environment, Round(TaltenorIcon.Close, 15),
            () => _actions.TimerControl?.Invoke(_timer.Id, TimerControl.Stop),
            false, 18, l10n["room.timer.stop"]);

        // The row holds the button, not the plain grid it wraps.
        var buttons = IslandStyle.Row(8, pause, _addMinute, stop);

        // The fold button is not first; pause is.
        return IslandContent.Group(IslandContent.Pad(IslandStyle.Row(16,
            _icon, text, buttons, IslandFoldButton.Make(_timer.Id, _environment, _onFold, false))));
    }

    /// <summary>
    /// A 36pt filled circle, matching the height of the add-minute pill beside it.
    /// </summary>
    static FrameworkElement Round(TaltenorIcon glyph, double size)
    {
        var b = new Grid { Width = 36, Height = 36 };
        b.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = WebPaint.Brush(IslandStyle.Control) });
        b.Children.Add(new IconView(glyph, size)
        {
            Token = IslandStyle.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return b;
    }
}
