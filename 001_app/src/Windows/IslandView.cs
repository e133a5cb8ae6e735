/*
 * Shows the room's active events as one panel: a front shape, a row of small circle shapes, and
 * departing shapes that stay until their exit motion ends. Redraw reads events from the call
 * session or a fixed list, syncs the model, asks it for the front, the circles and the open state,
 * then reuses or creates one shape per event id and orders the children. MeasureOverride fits
 * circles into an optional width budget, places pieces along the group width and retargets the
 * group size tweens; ArrangeOverride puts each shape at its current animated centre. While
 * anything moves, a per-frame handler re-measures and drops finished departures, and dispatcher
 * timers fold after hover, complete timers that reach zero and fold a roster card opened unasked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;
using Windows.Foundation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

#pragma warning disable CA1422

namespace Taltenor.App.Windows;

/// The island. The front event, one small circle per other active event, and
/// the leaving views that carry their departures.
///
/// Positions are computed along the group's width and animated over elapsed
/// time; a departing view keeps its place until its own motion has finished.
internal sealed class IslandView : Panel
{
    /// How long the cursor must rest off the front before folding.
    public static readonly TimeSpan HoverFold = TimeSpan.FromMilliseconds(2000);

    private readonly IslandModel _model;
    /// <summary>
    /// With no session, _fixedEvents and _fixedViewer supply the events and viewer instead; see
    /// Events and Viewer.
    /// </summary>
    private readonly CallSession? _session;
    private readonly IReadOnlyList<RoomEvent>? _fixedEvents;
    private readonly IslandViewer? _fixedViewer;
    private readonly IslandActions _actions;
    private readonly Localization _l;
    private readonly bool _openOnHover;
    /// <summary>
    /// When set, MeasureOverride narrows the front label and drops circles until the group fits
    /// this width.
    /// </summary>
    private readonly double? _fitWidth;
    private readonly bool _compact;
    /// <summary>
    /// Receives the extra height the window must grant before the model opens the front.
    /// </summary>
    private readonly Action<double>? _onWillOpen;

    /// <summary>
    /// Poll choices by poll id, shared by every shape this view creates.
    /// </summary>
    private readonly IslandPollChoice _choice = new();
    /// <summary>
    /// One shape per live event id; a shape that leaves the stack moves from here into _leaving.
    /// </summary>
    private readonly Dictionary<string, IslandShapeView> _shapes =
        new(StringComparer.Ordinal);
    private IslandShapeView? _front;
    private List<IslandShapeView> _circles = new();
    /// <summary>
    /// True when the current open came from hover, or from the roster timer finding the person
    /// still engaged; only then does the pointer leaving the front start the fold timer.
    /// </summary>
    private bool _openedByHover = false;
    private DispatcherQueueTimer? _foldTimer;
    private DispatcherQueueTimer? _zeroTimer;
    /// <summary>
    /// Bumped each time a running timer reaches zero, so the sync key changes and Sync runs again
    /// with the same event ids.
    /// </summary>
    private int _zeroTick = 0;
    private string? _syncedKey;
    /// <summary>
    /// Serial of the last open request handled, so each request is answered once.
    /// </summary>
    private int? _seenOpenRequest;
    private bool _isRedrawQueued;
    /// <summary>
    /// Previous open state, so FollowOpen raises Folded only on an open-to-folded transition.
    /// </summary>
    private bool _wasOpen;
    private PointerEventHandler? _outsideHandler;
    private UIElement? _outsideRoot;

    /// <summary>
    /// Departures removed from _shapes but kept as children until their own motion ends.
    /// </summary>
    private readonly List<IslandShapeView> _leaving = new();

    private readonly IslandTween _groupWidth = new(0);
    private readonly IslandTween _groupHeight = new(0);
    private string? _layoutKey;
    /// <summary>
    /// Motion recorded when the layout key changes while animating; MeasureOverride consumes it
    /// once.
    /// </summary>
    private IslandMotion? _change;
    private bool _hasLaidOut;
    private bool _hasGroupSize;
    private bool _followsFrames;

    private readonly bool _opensRosterByItself;
    private bool _isHoveringFront;
    private DispatcherQueueTimer? _rosterFoldTimer;
    private string? _rosterOpenKey;
    private bool _wasRosterDone;

    public IslandView(
        IslandModel model, CallSession? session, Localization l,
        bool openOnHover = true, double? fitWidth = null, bool compact = false,
        Action<double>? onWillOpen = null,
        int? pollChoice = null, IReadOnlyList<RoomEvent>? events = null,
        IslandViewer? viewer = null, bool opensRosterByItself = true)
    {
        _opensRosterByItself = opensRosterByItself;
        _model = model; _session = session; _fixedEvents = events;
        _fixedViewer = viewer; _l = l; _openOnHover = openOnHover;
        _fitWidth = fitWidth; _compact = compact; _onWillOpen = onWillOpen;
        // Without a session the actions stay at their defaults; with one, each is bound to the
        // matching session method.
        _actions = session == null ? new IslandActions() : new IslandActions
        {
            MuteVibing = session.MuteIdleMusic,
            UnmuteVibing = session.UnmuteIdleMusic,
            Vote = session.VoteAsync,
            EndPoll = session.EndPoll,
            TimerControl = session.ControlTimer,
            Dismiss = session.DismissEvent,
            RosterPress = session.PressRosterChangeAsync,
            RosterAskContinue = session.AskRosterContinue,
        };

        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        // Preselects the given choice on the first poll among the events available at
        // construction.
        if (pollChoice is int choice)
        {
            var firstPoll = Events.OfType<RoomEvent.Poll>().FirstOrDefault();
            if (firstPoll != null)
                _choice[firstPoll.Id] = choice;
        }
        AutomationProperties.SetName(this, l["room.island.label"]);
        KeyDown += OnKeyDown;
        // Subscribing only while loaded lets Detach remove every handler, timer and frame callback
        // when the view leaves the tree.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Builds children before load; Animates is false until loaded and laid out, so this first
        // pass places everything without motion.
        Redraw();
    }

    /// <summary>
    /// Raised by FollowOpen each time the island goes from open to folded.
    /// </summary>
    public event Action? Folded;

    // MARK: - Surface

    private IReadOnlyList<RoomEvent> Events =>
        _session?.IslandEvents ?? _fixedEvents ?? Array.Empty<RoomEvent>();

    /// Whether the room events have been read yet.
    private bool IsReady => _session?.HasReadRoomEvents ?? true;

    /// <summary>
    /// A new viewer is built on every read from the session's current state; with neither session
    /// nor fixed viewer it has an empty identity, no participants or votes and a zero clock offset.
    /// </summary>
    private IslandViewer Viewer =>
        _session != null
            ? new IslandViewer(
                _session.IslandIdentity, _session.IslandParticipants,
                _session.IslandPollVotes, _session.ServerClockOffsetMs,
                _session.IsVoting,
                _session.Participants.Select(AvatarStackPerson.Of).ToList())
        : _fixedViewer ?? new IslandViewer("", Array.Empty<Taltenor.Core.CallKitCore.PollTally.Participant>(),
            new Dictionary<string, int>(), 0, false, null);

    private void Attach()
    {
        // Redraw after subscribing picks up whatever changed while the view was unloaded.
        if (_session != null) _session.PropertyChanged += OnChanged;
        _model.PropertyChanged += OnModelChanged;
        Redraw();
    }

    private void Detach()
    {
        if (_session != null) _session.PropertyChanged -= OnChanged;
        _model.PropertyChanged -= OnModelChanged;
        StopClicks();
        _foldTimer?.Stop();
        _zeroTimer?.Stop();
        _rosterFoldTimer?.Stop();
        // Jumps all motion to its end so no frame callback or departing child survives the unload.
        SettleMotion();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args) => QueueRedraw();
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Focus requests alone change nothing drawn, so they cause no redraw.
        if (args.PropertyName == nameof(IslandModel.FocusRequest)) return;
        QueueRedraw();
    }

    private void QueueRedraw()
    {
        // Many notifications in one dispatcher turn collapse into one Redraw; the flag is cleared
        // before Redraw runs, so changes made during it queue another.
        if (_isRedrawQueued) return;
        _isRedrawQueued = true;
        DispatcherQueue.TryEnqueue(() => { _isRedrawQueued = false; Redraw(); });
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new IslandGroupPeer(this, null);

    // MARK: - Layout

    /// Monotonic seconds in the same sense as the transition `now`.
    internal static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// Only a mounted island that has laid out once animates.
    private bool Animates => IsLoaded && _hasLaidOut;

    private void Redraw()
    {
        var events = Events;
        Sync(events);
        // Runs before Layout so an open request answered here is already reflected in the layout
        // read next.
        AnswerOpenRequest(events);
        IslandViewer viewer = Viewer;
        var (front, circles, isOpen) = _model.Layout(events);
        IslandMotion motion = _model.Motion;
        bool animated = Animates;

        var pieces = new List<(RoomEvent Event, bool IsCircle)>();
        if (front != null) pieces.Add((front, false));
        foreach (var circle in circles) pieces.Add((circle, true));

        // For example front "poll1", open, circles "timer" and "vibing" give
        // "poll1|True|timer|vibing"; any difference from the last key records the model's motion
        // for the next measure.
        string layoutKey = $"{front?.Id}|{isOpen}|{string.Join("|", circles.Select(item => item.Id))}";
        if (layoutKey != _layoutKey)
        {
            _layoutKey = layoutKey;
            if (animated) _change = motion;
        }

        // Tear down what is no longer in the stack. An animated departure
        // keeps its place: it detaches once its own tween finishes.
        var wanted = new HashSet<string>(pieces.Select(p => p.Event.Id), StringComparer.Ordinal);
        // The keys are copied with ToList because entries are removed from the dictionary inside
        // the loop.
        foreach (var id in _shapes.Keys.Where(id => !wanted.Contains(id)).ToList())
        {
            var shape = _shapes[id];
            _shapes.Remove(id);
            // Only a shape that has been placed has a position to animate from; any other is
            // removed at once.
            if (animated && shape.HasPlace)
            {
                shape.BeginLeaving(Now);
                _leaving.Add(shape);
            }
            else Children.Remove(shape);
        }

        _front = null;
        _circles = new List<IslandShapeView>();
        foreach (var (roomEvent, isCircle) in pieces)
        {
            string id = roomEvent.Id;
            // A new shape arrives with motion only when the island already animates.
            if (!_shapes.TryGetValue(id, out var shape))
            {
                shape = new IslandShapeView(_model, _l, _choice)
                {
                    IsArriving = animated,
                };
                _shapes[id] = shape;
                Children.Add(shape);
                if (_openOnHover)
                {
                    // The handlers test shape == _front when they fire, because a shape can switch
                    // between front and circle across redraws.
                    shape.PointerEntered += (_, _) => { if (shape == _front) Hover(true, id); };
                    shape.PointerExited += (_, _) => { if (shape == _front) Hover(false, id); };
                }
            }
            // True for the front while the island is open, false for every circle.
            bool compacted = !isCircle && isOpen;
            shape.Update(new IslandShapeView.Inputs(
                roomEvent, isCircle, compacted, motion, viewer, _actions,
                _l.Format("room.island.show", EventName(roomEvent)),
                _fitWidth, _compact,
                () => Open(id, viaHover: false),
                _model.Fold,
                () => _model.BringToFront(id)), animated);
            if (isCircle) _circles.Add(shape);
            else _front = shape;
        }

        // Children in order: circles, then the front, then the departures
        // drawn last.
        var order = new List<UIElement>(_circles);
        if (_front != null) order.Add(_front);
        order.AddRange(_leaving);
        // Each pass moves order[index] into slot index, so earlier slots stay fixed and the
        // children end in the wanted order.
        for (int index = 0; index < order.Count; index++)
        {
            int current = Children.IndexOf(order[index]);
            if (current >= 0 && current != index) Children.Move((uint)current, (uint)index);
        }
        foreach (var circle in _circles) Canvas.SetZIndex(circle, 0);
        if (_front != null) Canvas.SetZIndex(_front, 1);
        // WasFront is compared with false, so a departure whose WasFront is null is also drawn at
        // the front's level.
        foreach (var leaving in _leaving)
            Canvas.SetZIndex(leaving, leaving.WasFront != false ? 1 : 0);

        FollowOpen(isOpen);
        ScheduleZero(events);
        InvalidateMeasure();
        FollowFrames();
        FollowRoster(events);
    }

    /// <summary>
    /// A poll without a question is named by its author; an event kind not listed gets an empty
    /// name.
    /// </summary>
    private string EventName(RoomEvent roomEvent) => roomEvent switch
    {
        RoomEvent.Vibing => _l["room.island.vibing"],
        RoomEvent.Timer => _l["room.timer.timer"],
        RoomEvent.Poll poll => poll.Event.Question ?? _l.Format("room.poll.by", poll.Event.By.Name),
        RoomEvent.Roster => _l["room.recording.roster.name"],
        _ => "",
    };

    /// The roster card opens by itself once per change and folds when its
    /// review has ended.
    private void FollowRoster(IReadOnlyList<RoomEvent> events)
    {
        // One change gets one chance to open, no matter how many redraws it
        // takes to arrive. Re-opening on every redraw would override any
        // person who folded the card away.
        string? openKey = RosterOpenKey(events);
        // A null key, when the card may not open unasked, is also stored, so a later non-null key
        // counts as a new change.
        if (openKey != _rosterOpenKey)
        {
            _rosterOpenKey = openKey;
            if (openKey != null) OpenRosterByItself();
        }

        // The review ending folds the island only while the roster card is
        // the open front; a person who opened something else stays.
        bool done = IsRosterDone(events);
        // Acts only when the done state flips, not on every redraw while it holds.
        if (done == _wasRosterDone) return;
        _wasRosterDone = done;
        var (front, _, open) = _model.Layout(events);
        if (!done || !open || front?.Id != "roster") return;
        // Stopping the auto-fold timer keeps it from folding again after this fold.
        _rosterFoldTimer?.Stop();
        _model.Fold();
    }

    /// The open state the call would have chosen for this question, as a key,
    /// or none when the card may not be opened unasked.
    private string? RosterOpenKey(IReadOnlyList<RoomEvent> events)
    {
        // Returns null unless auto-opening is enabled, the surface is Full and "roster" is in the
        // model's order.
        if (!_opensRosterByItself ||
            _model.Surface != Taltenor.Core.CallKitCore.IslandFront.Surface.Full ||
            !_model.State.Order.Contains("roster"))
            return null;
        return events.OfType<RoomEvent.Roster>().FirstOrDefault()?.Event.OpenKey;
    }

    private bool IsRosterDone(IReadOnlyList<RoomEvent> events)
    {
        // Done means the roster is in the order and its event is no longer open; with no roster
        // event it is never done.
        if (_model.State.Order.Contains("roster"))
            if (events.OfType<RoomEvent.Roster>().FirstOrDefault() is { } roster)
                return !roster.Event.IsOpen;
        return false;
    }

    /// The card asks to be read, then goes back on its own. A reply to the
    /// question is the participant's cue, not the timer's to cut short.
    private void OpenRosterByItself()
    {
        // Opens through the model directly, so _onWillOpen is not called and _openedByHover is
        // left unchanged.
        _model.Open("roster");
        _rosterFoldTimer?.Stop();
        // Without a dispatcher no fold timer exists and the card stays open until folded some
        // other way.
        if (DispatcherQueue == null) return;
        _rosterFoldTimer = DispatcherQueue.CreateTimer();
        _rosterFoldTimer.IsRepeating = false;
        _rosterFoldTimer.Interval = Taltenor.Core.CallKitCore.RosterChange.AutoFold;
        _rosterFoldTimer.Tick += (_, _) =>
        {
            // The layout is read again at tick time, since the card may have been folded or
            // replaced as front meanwhile.
            var (front, _, open) = _model.Layout(Events);
            if (!open || front?.Id != "roster") return;
            // A participant who is on the card or replying to it folds it
            // themselves, the same way as a card opened by hover.
            if (_isHoveringFront ||
                (_model.HasFocusInside && FocusVisibility.Shared.IsKeyboardDriven) ||
                _session?.RosterContinueEvent != null)
            {
                // Hands the fold over to the hover path: the next pointer exit from the front
                // starts the ordinary fold timer.
                _openedByHover = true;
                return;
            }
            _model.Fold();
        };
        _rosterFoldTimer.Start();
    }

    // MARK: - Arrangement

    protected override Size MeasureOverride(Size availableSize)
    {
        // The children are measured unbounded, so each keeps its own size
        // rather than one proposed by the group.
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double now = Now;
        bool animated = Animates;
        int circleCount = _circles.Count;

        if (_front is { } front)
        {
            front.Measure(unbounded);
            if (_fitWidth is double budget)
            {
                // Up to three passes: each feeds the measured widths to IslandFit and re-measures
                // the front with the new LabelMax, stopping as soon as the limit no longer
                // changes.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // An open front has no label to narrow, so its shown and natural label widths
                    // are passed as zero.
                    var result = IslandFit.Fit(
                        budget, front.IsOpen ? front.OpenSize.Width : front.SmallSize.Width,
                        front.IsOpen ? 0 : front.LabelShown,
                        front.IsOpen ? 0 : front.LabelNatural, _circles.Count);
                    circleCount = result.Circles;
                    if (front.LabelMax == result.LabelMax) break;
                    front.LabelMax = result.LabelMax;
                    front.Measure(unbounded);
                }
            }
            else front.LabelMax = null;
        }

        // The circles that fit are the circles to be shown. The rest leave,
        // animated when possible, and are hidden otherwise.
        var pieces = new List<IslandShapeView>();
        if (_front != null) pieces.Add(_front);
        for (int index = 0; index < _circles.Count; index++)
        {
            var circle = _circles[index];
            bool fits = index < circleCount;
            // A circle that newly fails to fit stays in _circles flagged IsFitHidden; it animates
            // out when placed, and is collapsed at once otherwise.
            if (!fits && !circle.IsFitHidden)
            {
                circle.IsFitHidden = true;
                if (animated && circle.HasPlace) circle.BeginLeaving(now);
                else circle.Visibility = Visibility.Collapsed;
            }
            else if (fits && circle.IsFitHidden)
            {
                // A circle that fits again is shown, arrives with motion when animating, and loses
                // its old place so it enters fresh.
                circle.IsFitHidden = false;
                circle.Visibility = Visibility.Visible;
                circle.IsArriving = animated;
                circle.ResetPlace();
            }
            circle.Measure(unbounded);
            // Only fitting circles take part in placement; hidden ones keep no slot in the group
            // width.
            if (fits) pieces.Add(circle);
        }
        foreach (var leaving in _leaving) leaving.Measure(unbounded);

        // Place returns one centre per piece plus the total width; the height is the tallest
        // piece, or zero with none.
        var (centers, groupWidth) = IslandTransitions.Place(pieces.Select(piece => piece.TargetSize.Width).ToList());
        double groupHeight = pieces.Count == 0 ? 0 : pieces.Max(piece => piece.TargetSize.Height);

        var (seconds, timing) = IslandTransitions.Morph(_change);
        // Cleared so only the first measure after a layout change carries that change's duration
        // and timing.
        _change = null;
        // Sizes jump when not animating or before any size exists; _hasGroupSize turns true only
        // once pieces exist, so the first non-empty group appears at full size rather than growing
        // from zero.
        if (!animated || !_hasGroupSize)
        {
            _groupWidth.Set(groupWidth);
            _groupHeight.Set(groupHeight);
            _hasGroupSize = pieces.Count > 0;
        }
        else
        {
            _groupWidth.Retarget(groupWidth, now, seconds, timing);
            _groupHeight.Retarget(groupHeight, now, seconds, timing);
        }

        for (int index = 0; index < pieces.Count; index++)
            pieces[index].Place(IslandTransitions.FromCentre(centers[index], groupWidth), now, animated, seconds, timing);

        // From here on Animates holds, so later changes move instead of jumping.
        if (pieces.Count > 0 && IsLoaded) _hasLaidOut = true;

        FollowFrames();
        // The panel reports the tweens' current values, floored at zero, so the group size itself
        // animates frame by frame.
        return new Size(
            Math.Max(0, _groupWidth.Value(now)),
            Math.Max(0, _groupHeight.Value(now)));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double now = Now;
        // Every shape is positioned against the current animated group width, not its target.
        double width = _groupWidth.Value(now);
        foreach (var child in Children)
        {
            if (child is not IslandShapeView shape) continue;
            if (shape.Visibility != Visibility.Visible || !shape.HasPlace)
            {
                // A hidden or not yet placed view gets an empty slot.
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }
            var size = child.DesiredSize;
            child.Arrange(new Rect(
                IslandTransitions.Left(shape.FromCentre(now), width), 0, size.Width, size.Height));
            shape.ApplyTransition(now);
        }
        return finalSize;
    }

    /// Follows the frames only while a motion is in flight, so a settled
    /// island costs nothing.
    private void FollowFrames()
    {
        double now = Now;
        // Any running group tween, pending departure or moving shape keeps the frame callback
        // alive.
        bool moving = IsLoaded && (
            _groupWidth.IsRunning(now) || _groupHeight.IsRunning(now) ||
            _leaving.Count > 0 ||
            Children.OfType<IslandShapeView>().Any(shape => shape.IsMoving(now)));
        // The Rendering handler is added or removed only when the moving state flips, so it is
        // never attached twice.
        if (moving == _followsFrames) return;
        _followsFrames = moving;
        if (moving) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    /// Redraws every frame while motion runs, then removes the settled
    /// departures.
    private void OnFrame(object? sender, object args)
    {
        double now = Now;

        // The finished departures are copied first because both lists are changed inside the loop.
        foreach (var shape in _leaving.Where(shape => !shape.IsMoving(now)).ToList())
        {
            _leaving.Remove(shape);
            Children.Remove(shape);
        }
        // A circle hidden by fitting stays visible while it animates out and collapses once its
        // motion ends.
        foreach (var circle in _circles)
            if (circle.IsFitHidden && circle.Visibility == Visibility.Visible && !circle.IsMoving(now))
                circle.Visibility = Visibility.Collapsed;

        foreach (var item in Children.OfType<IslandShapeView>())
            if (item.IsMoving(now)) item.InvalidateMeasure();

        InvalidateMeasure();
        InvalidateArrange();
        // Unsubscribes from frames once the last motion has settled.
        FollowFrames();
    }

    private void SettleMotion()
    {
        // Each step jumps to the end state: departures gone, tweens at their targets, shapes
        // settled, fit-hidden circles collapsed.
        if (_followsFrames) CompositionTarget.Rendering -= OnFrame;
        _followsFrames = false;

        foreach (var shape in _leaving) Children.Remove(shape);
        _leaving.Clear();
        _groupWidth.Set(_groupWidth.Target);
        _groupHeight.Set(_groupHeight.Target);
        foreach (var item in Children.OfType<IslandShapeView>())
        {
            item.Settle();
            if (item.IsFitHidden) item.Visibility = Visibility.Collapsed;
        }
    }

    // MARK: - Completing

    private void Sync(IReadOnlyList<RoomEvent> events)
    {
        // Before room events have been read nothing is synced, so the model is not told of an
        // empty stack.
        if (!IsReady) return;
        // The key is the event ids plus the zero tick, so only a change in either reaches the
        // model.
        string key = $"{string.Join("|", events.Select(item => item.Id))}#{_zeroTick}";
        if (key == _syncedKey) return;
        _syncedKey = key;
        var viewer = Viewer;
        // Server time is local UTC milliseconds plus the viewer's clock offset; voted polls come
        // from the viewer's own votes.
        _model.Sync(events, viewer.MyIdentity,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
            viewer.ClockOffsetMs,
            dismissed: null, votedPolls: new HashSet<string>(viewer.MyPollVotes.Keys, StringComparer.Ordinal));
    }

    /// Completes a timer that reached zero locally, since nothing else
    /// repaints when one ends.
    private void ScheduleZero(IReadOnlyList<RoomEvent> events)
    {
        double offset = Viewer.ClockOffsetMs;
        double now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + offset;
        // The earliest future end among running timers; Min over nullable values skips nulls and
        // gives null when no timer runs.
        double? earliest = events.OfType<RoomEvent.Timer>()
            .Select(timer => timer.Event.State is TimerEvent.TimerState.Running running && running.EndsAt > now
                ? (double?)running.EndsAt : null)
            .Where(endsAt => endsAt != null).Min();

        // Any earlier zero timer is dropped, so at most one is pending.
        _zeroTimer?.Stop();
        if (earliest is not double endsAt || DispatcherQueue == null) return;
        _zeroTimer = DispatcherQueue.CreateTimer();
        _zeroTimer.IsRepeating = false;
        // Five milliseconds past the end puts the tick beyond it; for example with now at 1000 and
        // EndsAt at 4000 the interval is 3005 ms, and the next ScheduleZero no longer picks that
        // timer.
        _zeroTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, endsAt - now + 5));
        // The tick bumps _zeroTick so Redraw's Sync runs again, and Redraw then schedules the next
        // ending timer.
        _zeroTimer.Tick += (_, _) => { _zeroTick++; Redraw(); };
        _zeroTimer.Start();
    }

    private void AnswerOpenRequest(IReadOnlyList<RoomEvent> events)
    {
        // Returns when there is no request or its serial was already answered.
        if (_model.OpenRequest is not (string id, int serial) ||
            serial == _seenOpenRequest) return;
        _seenOpenRequest = serial;
        // A request for the current front goes through Open so the window hears of the extra
        // height; any other event is opened in the model directly.
        if (_model.Layout(events).smallEvent?.Id == id) Open(id, viaHover: false);
        else _model.Open(id);
    }

    // MARK: - Interaction

    private void Open(string id, bool viaHover)
    {
        var (front, _, isOpen) = _model.Layout(Events);
        // Only the current front, and only while folded, can be opened here.
        if (front?.Id != id || isOpen) return;
        _openedByHover = viaHover;
        // The window is told the extra height before the island opens.
        double openHeight = _front?.OpenSize.Height ?? 0;
        // For example an open height of 200 reports 164; any height of 36 or less reports zero.
        _onWillOpen?.Invoke(Math.Max(0, openHeight - 36));
        _model.Open(id);
    }

    private void Hover(bool inside, string frontId)
    {
        // Read by the roster fold timer, which leaves the card open while the pointer is on the
        // front.
        _isHoveringFront = inside;

        if (inside)
        {
            // Entering cancels a pending fold before opening, so a quick return keeps the island
            // open.
            _foldTimer?.Stop();
            Open(frontId, viaHover: true);
            return;
        }

        var (_, _, isOpen) = _model.Layout(Events);
        // Leaving starts the fold countdown only for an island opened by hover; one opened by
        // click stays open.
        if (!isOpen || !_openedByHover) return;
        _foldTimer?.Stop();
        _foldTimer = DispatcherQueue.CreateTimer();
        _foldTimer.IsRepeating = false;
        _foldTimer.Interval = HoverFold;
        _foldTimer.Tick += (_, _) =>
        {
            // A person who has moved in with the keyboard leaves the island
            // the same way; it does not fold under their fingers.
            if (_model.HasFocusInside && FocusVisibility.Shared.IsKeyboardDriven) return;
            _model.Fold();
        };
        _foldTimer.Start();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape folds only while something is open and marks the key handled.
        if (args.Key != VirtualKey.Escape || _model.State.Open is null) return;
        _model.Fold();
        args.Handled = true;
    }

    /// Watches for outside clicks while open and reports when the island
    /// folds.
    private void FollowOpen(bool isOpen)
    {
        // StartClicks is idempotent, so calling it on every open redraw adds the outside handler
        // once.
        if (isOpen) StartClicks();
        else
        {
            StopClicks();
            // Folding clears the hover origin and any pending hover fold, so the next open starts
            // fresh.
            _openedByHover = false;
            _foldTimer?.Stop();
        }
        if (_wasOpen && !isOpen) Folded?.Invoke();
        _wasOpen = isOpen;
    }

    private void StartClicks()
    {
        // Needs a root UIElement to listen on; without one, outside clicks are not watched.
        if (_outsideHandler != null || XamlRoot?.Content is not UIElement root) return;
        _outsideRoot = root;
        _outsideHandler = (_, args) =>
        {
            var point = args.GetCurrentPoint(this);
            // Only a left-button press counts as an outside click.
            if (point.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed) return;
            var position = point.Position;
            // The press is tested against the island's own bounds in its coordinates; anything
            // outside folds it.
            Rect bounds = new(0, 0, ActualWidth, ActualHeight);
            if (!bounds.Contains(position))
                _model.Fold();
        };
        // handledEventsToo makes presses already handled by other controls still count as outside
        // clicks.
        root.AddHandler(PointerPressedEvent, _outsideHandler, handledEventsToo: true);
    }

    private void StopClicks()
    {
        // The root the handler was added to is remembered, so it is removed from that root even if
        // the content has changed since.
        if (_outsideHandler != null)
            _outsideRoot?.RemoveHandler(PointerPressedEvent, _outsideHandler);
        _outsideHandler = null;
        _outsideRoot = null;
    }
}
