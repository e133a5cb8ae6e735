using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// Decides when timers and polls appeared for the first time and when a timer ran out.
///
/// [Known] remembers every timer and poll id still on the wire, and [Live] remembers the timers
/// that were running or paused when this instance last saw them. The first read only catches up:
/// it reports no starts.
public sealed class TimerCues
{
    /// What crossed between the previous read and this one. [Started] and [PollsStarted] hold the
    /// names of whoever began each new timer or poll, [Finished] holds the ids of timers that ran
    /// out, and [NextZeroAt] is the earliest end time still ahead, so the caller can come back
    /// when there is something to see.
    public sealed record Output(
        ValueList<string> Started,
        ValueList<string> PollsStarted,
        ValueList<string> Finished,
        double? NextZeroAt);

    // Ids already seen, kept across reads so an item is reported as started only once.
    // Null marks the first read, which reports no starts.
    private HashSet<string>? _known;

    // Timers seen running or paused. A finish is owed only for a timer in this set, and it
    // leaves the set when the finish is reported.
    private readonly HashSet<string> _live = new(StringComparer.Ordinal);

    /// <summary>
    /// Null until the first Read.
    /// </summary>
    public IReadOnlySet<string> Known => _known!;

    public IReadOnlySet<string> Live => _live;

    public Output Read(IEnumerable<RoomEvent> events, double serverNow)
    {
        // Materialised once because the events are walked twice, once for polls and once for
        // timers.
        var list = events.ToList();
        var first = _known is null;
        // Copied and stored only at the end, so a read that throws leaves the previous ids in
        // place.
        var known = _known is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(_known, StringComparer.Ordinal);
        var started = new List<string>();
        var pollsStarted = new List<string>();
        var finished = new List<string>();
        double? next = null;
        // Every id seen in this read, polls included; both sets are trimmed to it.
        var live = new HashSet<string>(StringComparer.Ordinal);

        foreach (RoomEvent e in list)
        {
            if (e is not RoomEvent.Poll p)
            {
                continue;
            }

            PollEvent view = p.Event;
            live.Add(view.Id);
            // Checking before adding means an id repeated within one read is reported once.
            if (!known.Contains(view.Id) && !first)
            {
                pollsStarted.Add(view.By.Name);
            }

            known.Add(view.Id);
        }

        foreach (RoomEvent e in list)
        {
            if (e is not RoomEvent.Timer t)
            {
                continue;
            }

            TimerEvent view = t.Event;
            live.Add(view.Id);
            if (!known.Contains(view.Id) && !first)
            {
                started.Add(view.By.Name);
            }

            known.Add(view.Id);

            if (view.State is TimerEvent.TimerState.Paused)
            {
                // A paused timer is still on the wire and may run out once it resumes.
                _live.Add(view.Id);
            }
            else if (view.State is TimerEvent.TimerState.Running r)
            {
                // An end equal to serverNow counts as run out: EndsAt 100 at serverNow 100
                // finishes a live timer.
                if (r.EndsAt > serverNow)
                {
                    _live.Add(view.Id);
                    // Only future ends of running timers count, so ends at 115 and 130 with
                    // serverNow 100 give 115. Paused timers add nothing here.
                    next = Math.Min(next ?? r.EndsAt, r.EndsAt);
                }
                else if (_live.Remove(view.Id))
                {
                    // Ran out since this instance last saw it running.
                    finished.Add(view.Id);
                }

                // else: the finish was already reported on an earlier read, or this instance
                // never saw the timer running.
            }
        }

        // Items no longer on the wire leave both sets so neither keeps the whole history.
        known.IntersectWith(live);
        _known = known;
        // A live timer that drops off the wire leaves without a finish being reported.
        _live.IntersectWith(live);

        return new(
            started.ToValueList(),
            pollsStarted.ToValueList(),
            finished.ToValueList(),
            next);
    }
}
