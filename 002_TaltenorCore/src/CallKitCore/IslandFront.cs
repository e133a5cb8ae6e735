/*
 * A pure reducer keeps the stacking order of room event ids on an island, the one open (expanded)
 * id, and the timer ids still counted as running. Reduce applies event snapshots through
 * ApplyEvents, swaps an id into slot zero for bring-to-front and open, and clears the open id on
 * fold. Layout then matches the stored id order against a current event list and returns the front
 * event, the queued rest and whether the front is open. Normalized clears Open whenever it does
 * not name the first id in Order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

public static class IslandFront
{
    // ---------------------------------------------------------------------
    // STATE

    public sealed record State(
        ValueList<string> Order,
        string? Open,
        ValueList<string> LiveTimers,
        bool HasRead)
    {
        public static readonly State Initial = new(ValueList<string>.Empty, null, ValueList<string>.Empty, false);
    }

    // ---------------------------------------------------------------------
    // CONTEXT & ACTION

    public sealed record Context(
        Surface Surface,
        string MyIdentity,
        double ServerNow)
    {
        public IReadOnlySet<string> Dismissed { get; init; } = new HashSet<string>(StringComparer.Ordinal);
        public IReadOnlySet<string> VotedPolls { get; init; } = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Sets are compared by content rather than by reference; the hash leaves them out, so
        /// contexts that compare equal still hash equal.
        /// </summary>
        public bool Equals(Context? other) =>
            other is not null &&
            Surface == other.Surface &&
            MyIdentity == other.MyIdentity &&
            ServerNow.Equals(other.ServerNow) &&
            Dismissed.SetEquals(other.Dismissed) &&
            VotedPolls.SetEquals(other.VotedPolls);

        public override int GetHashCode() => HashCode.Combine(Surface, MyIdentity, ServerNow);
    }

    public abstract record Action
    {
        /// <summary>
        /// The private constructor limits derived actions to the nested records below.
        /// </summary>
        private Action() { }

        public sealed record Events(ValueList<RoomEvent> List, Context Context) : Action;
        public sealed record BringToFront(string Id) : Action;
        public sealed record Open(string Id) : Action;
        public sealed record Fold : Action
        {
            public static readonly Fold Value = new();
        }
    }

    [System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<Surface>))]
    public enum Surface
    {
        [System.Text.Json.Serialization.JsonStringEnumMemberName("full")]
        Full,
        [System.Text.Json.Serialization.JsonStringEnumMemberName("floating")]
        Floating,
    }

    // ---------------------------------------------------------------------
    // REDUCER & DECLARED SEAM

    public static State Reduce(State state, Action action) => action switch
    {
        Action.Events a => ApplyEvents(state, a.List, a.Context),
        Action.BringToFront b => Normalized(SwapToFront(state, b.Id)),
        Action.Open o => state.Order.Contains(o.Id)
            ? Normalized((state.Order.Count > 0 && state.Order[0] == o.Id ? state : SwapToFront(state, o.Id)) with { Open = o.Id })
            : state,
        Action.Fold => state.Open is null ? state : state with { Open = null },
        _ => state,
    };

    /// <summary>
    /// Order ids with no matching event are dropped, and a duplicate event id keeps its first
    /// occurrence; Collapse is true only when the front event's id is the open one.
    /// </summary>
    public static (RoomEvent? Front, ValueList<RoomEvent> Queued, bool Collapse) Layout(State state, IReadOnlyList<RoomEvent> events)
    {
        var byId = new Dictionary<string, RoomEvent>(StringComparer.Ordinal);
        foreach (RoomEvent e in events) byId.TryAdd(e.Id, e);
        List<RoomEvent> list = state.Order.Select(id => byId.GetValueOrDefault(id)).OfType<RoomEvent>().ToList();
        RoomEvent? front = list.Count > 0 ? list[0] : null;
        return (
            front,
            list.Skip(1).ToValueList(),
            front is not null && state.Open == front.Id);
    }

    private static State ApplyEvents(State state, IReadOnlyList<RoomEvent> all, Context context)
    {
        var events = all.Where(item => !context.Dismissed.Contains(item.Id)).ToList();
        IReadOnlySet<string> liveIds = new HashSet<string>(events.Select(e => e.Id), StringComparer.Ordinal);
        bool full = context.Surface == Surface.Full;

        // Dismissed ids leave everywhere. The old Order's survivors keep their positions, the open
        // front keeps `open` only if still live.
        List<string> order = state.Order.Where(liveIds.Contains).ToList();
        string? open = state.Open is { } o && liveIds.Contains(o) ? o : null;

        // Newcomers are handled oldest first by At, with ties broken by ordinal Id.
        foreach (RoomEvent item in events.Where(item => !order.Contains(item.Id)).OrderBy(item => item.At).ThenBy(item => item.Id, StringComparer.Ordinal).ToList())
        {
            // Only after a first batch has been read, and only on the full surface, does an open
            // poll this identity has not voted in jump ahead of everything; it is opened unless
            // this identity posted it.
            if (state.HasRead && full && item is RoomEvent.Poll { Event: var poll } && poll.State is PollEvent.PollState.Open && !context.VotedPolls.Contains(poll.Id))
            {
                order.Insert(0, item.Id);
                open = poll.By.Id == context.MyIdentity ? null : item.Id;
            }
            else if (order.Count == 0)
            {
                // With nothing queued, the first newcomer becomes the front.
                order = new List<string> { item.Id };
            }
            else
            { // same-turn peers cannot preempt each other
                // Later newcomers go into slot 1, behind the front. Example: [A], then B and C
                // arrive gives [A,B] and then [A,C,B].
                order.Insert(1, item.Id);
            }
        }

        // Only timers already live and still present carry over.
        var liveTimers = new HashSet<string>(state.LiveTimers.Where(liveIds.Contains), StringComparer.Ordinal);
        foreach (RoomEvent item in events)
        {
            if (item is not RoomEvent.Timer { Event: var timer }) continue;
            // A timer counts as running unless it is Running with EndsAt at or before ServerNow;
            // every other timer state counts as running.
            bool runs = !(timer.State is TimerEvent.TimerState.Running r && r.EndsAt <= context.ServerNow);
            if (runs)
            {
                liveTimers.Add(timer.Id);
            }
            else if (liveTimers.Remove(timer.Id) && full)
            {
                // A timer that was live and has now ended is swapped to the front and opened, but
                // only on the full surface; the temporary State only supplies Order to
                // SwapToFront.
                order = SwapToFront(new State(order.ToValueList(), open, ValueList<string>.Empty, false), timer.Id).Order.ToList();
                open = timer.Id;
            }
        }

        ValueList<string> live = liveTimers.OrderBy(id => id, StringComparer.Ordinal).ToValueList();
        // HasRead turns true after the first batch, which enables poll preemption on later
        // batches.
        return Normalized(new State(order.ToValueList(), open, live, true));
    }

    /// <summary>
    /// Exchanges rather than rotates: [A,B,C] with C gives [C,B,A]. A missing id or the current
    /// front returns the state unchanged, Open included; otherwise Open is cleared.
    /// </summary>
    private static State SwapToFront(State state, string id)
    {
        int i = IndexOf(state.Order, id);
        if (i <= 0) return state;
        var list = state.Order.ToList();
        (list[0], list[i]) = (list[i], list[0]);
        return state with { Order = list.ToValueList(), Open = null };
    }

    private static State Normalized(State state) =>
        state.Open is { } o && (state.Order.Count == 0 || state.Order[0] != o)
            ? state with { Open = null }
            : state;

    /// <summary>
    /// Uses ordinal string equality and returns -1 when the id is absent.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> list, string id)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] == id) return i;
        return -1;
    }
}
