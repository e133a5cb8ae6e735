/*
 * Shows a roster event in the island. A roster that is not open shows a confirmation and never
 * ticks. An open roster shows either the compact mark or the open card, chosen by isOpen, and both
 * are fed a TimerClock reading that treats the roster as a one-minute timer ending at EndsAt.
 * While the view is loaded and timers tick, a dispatcher timer aligned to whole seconds refreshes
 * that reading. TryUpdate keeps the view when the shown roster facts are unchanged and only the
 * end time or viewer details differ.
 */
using winui = Microsoft.UI.Xaml.Controls;
using uiElement = Microsoft.UI.Xaml.UIElement;
using dispatching = Microsoft.UI.Dispatching;
using System.Linq;

using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Xaml;

namespace Taltenor.App.Windows;

/// <summary>The roster event: a small mark or the open card while the roster is open, a confirmation once done.</summary>
internal sealed partial class IslandRosterContent : winui.Grid, IIslandContent
{
    private RosterEvent _event;
    private IslandViewer _viewer;
    /// <summary>
    /// When names are not shown, TryUpdate also compares the viewer's people.
    /// </summary>
    private readonly bool _names;
    private readonly IslandRosterSmall? _small;
    private readonly IslandRosterOpen? _open;
    /// <summary>
    /// Created by Start, replaced on each restart and stopped on unload.
    /// </summary>
    private dispatching.DispatcherQueueTimer? _tick;

    public IslandRosterContent(RosterEvent roster, bool isOpen, IslandViewer viewer,
        IslandActions actions, IslandLayerEnvironment environment, Action onOpen)
    {
        _event = roster;
        _viewer = viewer;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        var text = new RosterText(roster, environment.Localization);
        _names = text.Names;
        // A roster that is not open returns before any timer hooks are added, so _small and _open
        // both stay null.
        if (roster.State is not RosterEvent.RosterState.Open)
        {
            Children.Add(IslandRosterDone.Make(text.Confirmation, environment));
            return;
        }
        // The check above guarantees the state here is open.
        var reading = Read(((RosterEvent.RosterState.Open)roster.State).EndsAt);
        if (isOpen) { _open = new(roster, reading, text, viewer, actions, environment); Children.Add(_open); }
        else { _small = new(roster, reading, text, viewer, environment, onOpen); Children.Add(_small); }
        Loaded += delegate
        {
            // The state is read from _event, not from the constructor argument, because TryUpdate
            // may have replaced it before loading.
            if (IslandTimerContent.Ticks && _event.State is RosterEvent.RosterState.Open open) Start(open.EndsAt);
        };
        Unloaded += delegate { _tick?.Stop(); };
    }

    /// <summary>Takes an update of the same roster in place; false when the view has to be rebuilt.</summary>
    public bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer)
    {
        // A rebuild is needed when the event is not a roster, or when At, Joined, Left, the state
        // kind, an open state's CanContinue or Newcomer, or a done state differs. EndsAt is not
        // compared, so a new end time is taken in place.
        if (roomEvent is not RoomEvent.Roster { Event: var roster }
            || roster.At != _event.At || !roster.Joined.Equals(_event.Joined) || !roster.Left.Equals(_event.Left)
            || !((roster.State, _event.State) switch
            {
                (RosterEvent.RosterState.Open now, RosterEvent.RosterState.Open was) =>
                    now.CanContinue == was.CanContinue && now.Newcomer == was.Newcomer,
                (RosterEvent.RosterState.Done now, RosterEvent.RosterState.Done was) => now == was,
                _ => false,
            })
            || !_names && !(viewer.People ?? []).SequenceEqual(_viewer.People ?? [])) return false;
        _event = roster;
        _viewer = viewer;
        if (roster.State is RosterEvent.RosterState.Open open)
        {
            // Restarting realigns the timer to the new end time; before loading, the Loaded
            // handler starts it instead.
            if (IsLoaded && IslandTimerContent.Ticks) Start(open.EndsAt);
            // Refreshes at once rather than waiting for the next tick.
            Refresh(open.EndsAt);
        }
        return true;
    }

    /// <summary>An open roster ticks as its own one-minute timer.</summary>
    public static TimerEvent AsTimer(double endsAt) => new(
        "roster", new EventAuthor("", ""), endsAt - 60_000, 60_000, new TimerEvent.TimerState.Running(endsAt));

    /// <summary>
    /// The roster is read as a timer that started 60000 ms before it ends: an EndsAt of 1000000
    /// gives a start of 940000 and a duration of 60000. The local clock is shifted by the viewer's
    /// clock offset.
    /// </summary>
    private TimerClock.Reading Read(double endsAt) => TimerClock.Read(
        AsTimer(endsAt), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _viewer.ClockOffsetMs);

    private void Start(double endsAt)
    {
        _tick?.Stop();
        var sinceEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _viewer.ClockOffsetMs;
        // The first wait runs to the next whole-second point of the remaining time, plus 5 ms. The
        // double modulo keeps the wait positive: 2340 ms left gives 345, and an EndsAt already
        // 2340 ms past gives 665.
        double wait = ((endsAt - sinceEpoch) % 1000 + 1000) % 1000 + 5;
        _tick = DispatcherQueue.CreateTimer();
        _tick.IsRepeating = false;
        _tick.Interval = TimeSpan.FromMilliseconds(wait);
        // The first tick is one-shot; it then switches to a repeating one-second interval, so
        // later ticks keep the aligned phase.
        _tick.Tick += delegate
        {
            if (_event.State is RosterEvent.RosterState.Open open) Refresh(open.EndsAt);
            _tick!.IsRepeating = true;
            _tick.Interval = TimeSpan.FromSeconds(1);
            _tick.Start();
        };
        _tick.Start();
    }

    private void Refresh(double endsAt)
    {
        var reading = Read(endsAt);
        _small?.Update(reading);
        _open?.Update(reading);
    }

    /// <summary>The roster's icon, ringed by the time left and warning as it runs out.</summary>
    public static IslandIcon Icon(RosterEvent roster, RosterText text, TimerClock.Reading reading, bool large) =>
        new(roster.Joined.Count > 0 && roster.Left.Count > 0 || !text.Names ? TaltenorIcon.Person
            : roster.Joined.Count == 0 ? TaltenorIcon.PersonMinus : TaltenorIcon.PersonPlus,
            large ? 44 : 24, large ? 22 : 13, IconColour(reading),
            ring: reading.Progress, ringMotion: EventRingView.RingMotion.Timer, isWarning: reading.IsWarning);

    /// <summary>
    /// Shows the warning colour once the reading is in its warning period, and the normal icon
    /// colour otherwise.
    /// </summary>
    public static TaltenorColor IconColour(TimerClock.Reading reading) => reading.IsWarning ? IslandStyle.Warning : IslandStyle.Icon;

    /// <summary>The named groups: each group's words beside its faces.</summary>
    public static winui.StackPanel Groups(RosterText text, IslandViewer viewer, IslandLayerEnvironment environment)
    {
        var row = new winui.StackPanel { Orientation = winui.Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var group in text.Groups)
        {
            var words = IslandStyle.Silent(IslandStyle.Text(group.Text, 12, IslandStyle.Title, 600));
            // Each person is mapped to a face through the viewer. The stack shows at most 3 faces
            // in compact mode and 6 otherwise, and it is neither focusable nor announced.
            var stack = new AvatarStack(environment.Localization,
                [.. group.People.Select(viewer.Face)],
                isDialog: false, maximum: environment.Compact ? 3 : 6, ring: IslandStyle.Fill, focusable: false, decorative: true);
            row.Children.Add(IslandStyle.Row(4, [words, stack]));
        }
        return row;
    }
}
