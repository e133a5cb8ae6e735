/*
 * Wraps the IslandFront reducer as observable state: Sync, Open, Fold and BringToFront each reduce
 * an action and pass the new state to Commit. Commit classifies the change into a Motion,
 * publishes it, and schedules a return to Rest after that motion's duration. Note records which
 * layers hold keyboard focus, so a transition can move focus to the matching layer through a
 * FocusRequest.
 */
namespace Taltenor.Core.Windows.Island;

using Taltenor.Core.CallKitCore;
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;

/// <summary>Island 交给前台规则后的可观察状态和每个层级需要的命令。</summary>
public sealed class IslandModel : ObservableObject {
    /// <summary>事件同步键：按序拼接事件 Id，已到期的运行中计时器额外标记。</summary>
    public static string SyncKey(IReadOnlyList<RoomEvent> events, double serverNow)
        => string.Join("|", events.Select(item => item is RoomEvent.Timer timer
            && timer.Event is { State: TimerEvent.TimerState.Running { EndsAt: var endsAt } } && endsAt <= serverNow
                ? item.Id + "!"
                : item.Id));

    private readonly TimeProvider _time;
    private IslandFront.State _state = IslandFront.State.Initial;
    private IslandMotion _motion = IslandMotion.Rest;
    /// <summary>
    /// Both requests share _requestSerial, so every request carries a distinct number even when its
    /// target repeats.
    /// </summary>
    private (FocusTarget target, int serial)? _focusRequest;
    private (string id, int serial)? _openRequest;
    /// <summary>
    /// Layers that currently hold focus, maintained only through Note.
    /// </summary>
    private readonly HashSet<FocusTarget> _focused = [];
    private string? _seenKey;
    /// <summary>
    /// _motionSerial identifies the latest commit, so a timer started for an earlier commit cannot
    /// reset Motion.
    /// </summary>
    private int _motionSerial, _requestSerial;
    private UiTimer? _resultsTask, _motionTask;

    /// <summary>投票结果展开后自动收起前的停留时间。</summary>
    public TimeSpan ResultsDelay { get; set; } = TimeSpan.FromSeconds(3);

    public IslandModel(IslandFront.Surface surface, TimeProvider? time = null) {
        Surface = surface;
        _time = time ?? TimeProvider.System;
    }

    public IslandFront.Surface Surface { get; }
    public IslandFront.State State { get => _state; private set => SetProperty(ref _state, value); }
    public IslandMotion Motion { get => _motion; private set => SetProperty(ref _motion, value); }
    /// <summary>收到要求取得控件焦点的请求时增加；序号用来让同一条请求只被视图消费一次。</summary>
    public (FocusTarget target, int serial)? FocusRequest { get => _focusRequest; private set => SetProperty(ref _focusRequest, value); }
    /// <summary>请求视图打开某个事件；序号用来让同一条请求只被视图消费一次。</summary>
    public (string id, int serial)? OpenRequest { get => _openRequest; private set => SetProperty(ref _openRequest, value); }

    /// <summary>返回前台事件、其余事件和 Island 是否可见。</summary>
    public (RoomEvent? smallEvent, ValueList<RoomEvent> overflow, bool visible) Layout(IReadOnlyList<RoomEvent> events)
        => IslandFront.Layout(State, events);

    public void Sync(IReadOnlyList<RoomEvent> events, string myIdentity, double serverNow,
        IReadOnlySet<string>? dismissed = null, IReadOnlySet<string>? votedPolls = null) {
        // Identical keys skip the reduce; a running timer whose end has passed adds "!", so expiry
        // alone triggers one new sync. Changes to dismissed or votedPolls alone don't change the
        // key.
        string key = SyncKey(events, serverNow);
        if (key == _seenKey) return;
        _seenKey = key;
        // Missing sets become empty ordinal sets, so the reducer always receives non-null
        // collections.
        IslandFront.Context context = new(Surface, myIdentity, serverNow) {
            Dismissed = dismissed ?? new HashSet<string>(StringComparer.Ordinal), VotedPolls = votedPolls ?? new HashSet<string>(StringComparer.Ordinal)
        };
        Commit(IslandFront.Reduce(State, new IslandFront.Action.Events(events.ToValueList(), context)));
    }

    /// <summary>
    /// This changes no state; it only asks the view to perform the open.
    /// </summary>
    public void RequestOpen(string id) { _requestSerial++; OpenRequest = (id, _requestSerial); }

    public void Open(string id) {
        // Focus is read before Commit because the reduce may remove the small layer that held it.
        var focusOpen = _focused.Contains(new FocusTarget(id, Layer.Small));
        Commit(IslandFront.Reduce(State, new IslandFront.Action.Open(id)));
        if (focusOpen) RequestFocus(new FocusTarget(id, Layer.Open));
    }

    public void Fold() {
        var current = State.Open;
        // Folding with nothing open does nothing.
        if (current == null) return;
        var focusSmall = _focused.Contains(new FocusTarget(current, Layer.Open));
        Commit(IslandFront.Reduce(State, IslandFront.Action.Fold.Value));
        if (focusSmall) RequestFocus(new FocusTarget(current, Layer.Small));
    }

    public void BringToFront(string id) {
        // Focus on the event's circle follows it to its small layer once it moves to the front.
        var focusSmall = _focused.Contains(new FocusTarget(id, Layer.Circle));
        Commit(IslandFront.Reduce(State, new IslandFront.Action.BringToFront(id)));
        if (focusSmall) RequestFocus(new FocusTarget(id, Layer.Small));
    }

    public void FoldAfterResults(string pollId) {
        _resultsTask?.Dispose();
        // Starting a new wait cancels the old one, and the fold happens only if the same poll is
        // still open when it fires.
        _resultsTask = UiTimer.Start(_time, ResultsDelay, () => {
            if (State.Open != pollId) return;
            Fold();
        });
    }

    /// <summary>调用端报告焦点进出。</summary>
    public void Note(FocusTarget target, bool focused) {
        if (focused) _focused.Add(target);
        else _focused.Remove(target);
    }

    /// <summary>是否有层级目前持有键盘焦点。</summary>
    public bool HasFocusInside => _focused.Count > 0;

    private void RequestFocus(FocusTarget target) { _requestSerial++; FocusRequest = (target, _requestSerial); }

    private void Commit(IslandFront.State next) {
        // The motion is classified from the old and new order and open flags; an unchanged state
        // returns before Motion is touched.
        var motion = IslandMotions.Classify(State.Order, next.Order, State.Open != null, next.Open != null);
        if (next == State) return;
        _motionSerial++; var serial = _motionSerial;
        State = next; Motion = motion;
        if (motion == IslandMotion.Rest) return;
        _motionTask?.Dispose();
        // Example: an Arrive motion stays published for 0.42 seconds, then returns to Rest unless
        // a newer commit replaced it.
        _motionTask = UiTimer.Start(_time, TimeSpan.FromSeconds(motion.Duration()), () => {
            if (_motionSerial != serial) return;
            Motion = IslandMotion.Rest;
        });
    }

    /// <summary>调用端用它标记某个层级目前是否持有键盘焦点。</summary>
    public enum Layer { Small, Open, Circle }
    /// <summary>
    /// As a record struct it compares by value, so Note and the focus checks match separately built
    /// targets with the same id and layer.
    /// </summary>
    public readonly record struct FocusTarget(string EventId, Layer Layer);
}
