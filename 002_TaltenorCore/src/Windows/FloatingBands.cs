using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Windows;

/// <summary>
/// Windows top-band contract from <c>FloatingBands.swift</c>.
/// </summary>
public static class FloatingBands
{
    /// <summary>Maximum total reserved top space.</summary>
    public const double Maximum = 360.0;

    /// <summary>Largest request wins.</summary>
    public static double Largest(IReadOnlyDictionary<Name, double> bands)
    {
        // Starting from 0 means an empty map requires no top space.
        var result = 0.0;
        foreach (var value in bands.Values)
            result = SwiftMath.Max(result, value);
        return result;
    }

    /// <summary>Sets or clears one request, rounded and capped.</summary>
    public static IReadOnlyDictionary<Name, double> With(
        IReadOnlyDictionary<Name, double> bands,
        Name name,
        double points)
    {
        // A NaN or infinite request leaves the bands as they were rather than clearing them.
        if (!double.IsFinite(points))
            return bands;

        // Rounding is half away from zero, then the value is clamped to 0..Maximum. 12.5 becomes
        // 13, 400 becomes 360, and -5 becomes 0, which clears the entry.
        var value = SwiftMath.Min(Maximum,
            SwiftMath.Max(0, Math.Round(points, MidpointRounding.AwayFromZero)));
        // The map is copied, so the caller's dictionary is never modified.
        var next = new Dictionary<Name, double>(bands);
        // A zero request removes the key. This keeps "absent" and "zero" from comparing as
        // different states in SameBands.
        if (value == 0)
            next.Remove(name);
        else
            next[name] = value;
        return next;
    }

    /// <summary>
    /// Tracked state. <see cref="Applied"/> is what was added above the fixed
    /// frame top; <see cref="Lift"/> tracks upward motion separately.
    /// </summary>
    public sealed record State(
        IReadOnlyDictionary<Name, double> Bands,
        double Applied = 0,
        double Lift = 0)
    {
        /// <summary>No persistent top space.</summary>
        public static readonly State None =
            new(new Dictionary<Name, double>());

        /// <summary>Compares the bands by content, not by reference.</summary>
        public bool Equals(State? other) =>
            other is not null
            && Applied == other.Applied
            && Lift == other.Lift
            && SameBands(Bands, other.Bands);

        /// <summary>Hash is deliberately limited to scalar data.</summary>
        public override int GetHashCode() =>
            HashCode.Combine(Applied, Lift, Bands.Count);
    }

    /// <summary>Resulting state and movable window frame.</summary>
    public sealed record Resize(
        State State,
        double Delta,
        CGRect Frame);

    /// <summary>
    /// Applies a band change while holding the fixed top edge mostly stable.
    /// Growth shifts only by visible free space; removal shrinks back.
    /// </summary>
    public static Resize Apply(
        State state,
        Name name,
        double points,
        CGRect frame,
        CGRect work)
    {
        var next = With(state.Bands, name, points);
        var required = Largest(next);
        // Positive when the largest band grew, negative when it shrank. Only the largest band
        // counts, not the sum.
        var delta = required - state.Applied;
        var lift = state.Lift;
        // MaxY stays fixed and the origin absorbs the height change.
        var height = frame.Height + delta;
        var y = frame.MaxY - height;
        if (delta > 0)
        {
            // Example: frame y=20, height 200, work 0..1000, delta 50. The new y is -30, freeSpace
            // is 30, so shift is 30, y becomes 0 and lift becomes 30.
            var freeSpace = work.MinY - y;
            // The shift is capped by the room left beyond frame.MaxY and is never negative.
            var shift = SwiftMath.Max(
                0,
                SwiftMath.Min(freeSpace, work.MaxY - frame.MaxY));
            y += shift;
            lift += shift;
        }
        else if (delta < 0)
        {
            // Only shift recorded in lift is returned. With lift 30 and delta -10, give is 10 and
            // lift stays 20.
            var give = SwiftMath.Min(lift, -delta);
            y -= give;
            // Once no band remains, lift resets to 0 so leftover shift cannot carry into the next
            // growth.
            lift = required == 0 ? 0 : lift - give;
        }

        // X and Width always pass through unchanged.
        return new Resize(
            new State(next, required, lift),
            delta,
            new CGRect(frame.X, y, frame.Width, height));
    }

    /// <summary>
    /// Both count and every key/value pair must match, so order of insertion never matters.
    /// </summary>
    internal static bool SameBands(
        IReadOnlyDictionary<Name, double> a,
        IReadOnlyDictionary<Name, double> b) =>
        a.Count == b.Count
        && a.All(pair => b.TryGetValue(pair.Key, out var value) && value == pair.Value);

    /// <summary>Top-band names.</summary>
    public enum Name
    {
        QuickField,
        Island,
        EventsTray,
        Knock,
    }
}
