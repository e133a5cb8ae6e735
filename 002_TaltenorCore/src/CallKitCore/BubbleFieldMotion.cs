/*
 * Compares two layouts of placed cells, keyed by Id, and turns the difference into an animation
 * plan. PlanFor indexes the previous cells, sorts each next cell into joined, row-hopped or merely
 * moved, collects ids that vanished, and then derives a move delay and staggered pop delays from
 * which kinds of change occurred.
 */
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.CallKitCore;

public static class BubbleFieldMotion
{
    public readonly record struct Placed(string Id, int Row, CGRect Frame);

    public sealed record Plan(
        IReadOnlyList<string> Joined,
        IReadOnlyList<string> Left,
        IReadOnlyList<string> Hopped,
        double MoveDelay,
        IReadOnlyDictionary<string, double> PopDelays)
    {
        /// <summary>
        /// Empty plan with no delays.
        /// </summary>
        public static readonly Plan Still = new([], [], [], 0,
            new Dictionary<string, double>());
    }

    public static Plan PlanFor(
        IReadOnlyList<Placed> previous,
        IReadOnlyList<Placed> next)
    {
        var before = new Dictionary<string, Placed>();

        foreach (var cell in previous)
        {
            // TryAdd keeps the first cell when an id repeats, so duplicates don't throw.
            before.TryAdd(cell.Id, cell);
        }

        var after = new HashSet<string>(next.Select(cell => cell.Id));
        var left = previous.Where(cell => !after.Contains(cell.Id))
            .Select(cell => cell.Id)
            .ToList();
        var joined = new List<string>();
        var hopped = new List<string>();
        var rearranged = false;

        foreach (var cell in next)
        {
            if (!before.TryGetValue(cell.Id, out var prior))
            {
                joined.Add(cell.Id);
                continue;
            }

            if (prior.Row != cell.Row)
            {
                hopped.Add(cell.Id);
                continue;
            }

            // Same row but a new frame only marks a rearrangement; such a cell gets no pop delay.
            if (prior.Frame != cell.Frame)
            {
                rearranged = true;
            }
        }

        // Hops wait 0.12, departures alone 0.06, otherwise moves start at once.
        var moveDelay = hopped.Count > 0 ? 0.12 : left.Count > 0 ? 0.06 : 0.0;
        // Pops start after the moves: 0.24 after a rearrangement, 0.12 after only leaves or hops.
        var popBase = rearranged
            ? 0.24
            : left.Count > 0 || hopped.Count > 0 ? 0.12 : 0.0;
        var changed = new HashSet<string>(joined.Concat(hopped));
        var pops = new Dictionary<string, double>();

        var index = 0;

        foreach (var cell in next)
        {
            if (!changed.Contains(cell.Id))
            {
                continue;
            }

            // Stagger follows next order among changed cells only; with base 0.12, joined A then
            // hopped B give 0.12 and 0.18.
            pops[cell.Id] = popBase + index * 0.06;
            index++;
        }

        return new(joined, left, hopped, moveDelay, pops);
    }
}
