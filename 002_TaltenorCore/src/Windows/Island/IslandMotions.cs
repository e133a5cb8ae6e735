/*
 * Turns a change in event order and open flag into one motion, then into a duration and an easing
 * curve. A pure reorder gives Swap; any new id gives Arrive, or Open if the island just opened; a
 * removal gives Leave. Otherwise only the open flag decides among Open, Fold and Rest.
 */
namespace Taltenor.Core.Windows.Island;

using System.Linq;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

public static class IslandMotions {
    public static IslandMotion Classify(IReadOnlyList<string> previous, IReadOnlyList<string> next, bool wasOpen, bool isOpen) {
        HashSet<string> had = new(previous, StringComparer.Ordinal), has = new(next, StringComparer.Ordinal);
        var added = next.Any(id => !had.Contains(id));
        var removed = previous.Any(id => !has.Contains(id));
        // Same members in a new order, such as ["a","b"] to ["b","a"], gives Swap even if the open
        // flag also changed.
        if (!added && !removed && !previous.SequenceEqual(next, StringComparer.Ordinal)) return IslandMotion.Swap;
        if (added) return isOpen && !wasOpen ? IslandMotion.Open : IslandMotion.Arrive;
        if (removed) return IslandMotion.Leave;
        return isOpen != wasOpen ? isOpen ? IslandMotion.Open : IslandMotion.Fold : IslandMotion.Rest;
    }

    /// <summary>
    /// Values outside the five listed motions throw, so adding a motion requires a duration here.
    /// </summary>
    public static double Duration(this IslandMotion motion) => motion switch {
        IslandMotion.Open => 0.36, IslandMotion.Fold or IslandMotion.Leave or IslandMotion.Rest => 0.3,
        IslandMotion.Arrive => 0.42, IslandMotion.Swap => 0.6, _ => throw new ArgumentOutOfRangeException(nameof(motion))
    };

    public static IslandCurve Curve(this IslandMotion motion) => motion switch {
        IslandMotion.Open => IslandCurve.SpringOut, IslandMotion.Swap => IslandCurve.Swap, _ => IslandCurve.Settle };
    public static Animation Animation(this IslandMotion motion) => IslandCurves.Animation(Curve(motion), Duration(motion));
}

public static class IslandCurves {
    public static CubicCurve Points(this IslandCurve curve) => curve switch {
        IslandCurve.SpringOut => Easings.SpringOut, IslandCurve.Settle => Easings.Settle, IslandCurve.Pop => Easings.Pop,
        IslandCurve.Swap => Easings.Swap, _ => throw new ArgumentOutOfRangeException(nameof(curve)) };
    public static Animation Animation(this IslandCurve curve, double duration) => new Animation.TimingCurve(Points(curve), duration);
}
public static class IslandBand {
    public const double DockClearance = 70;
    /// <summary>
    /// Example: base 300, stack 100 and opening 80 need 64+100+80+70=314, so the band is 14; a
    /// larger base clamps to 0.
    /// </summary>
    public static double Band(double baseHeight, double stackHeight, double opening) {
        var height = 64 + stackHeight + opening + DockClearance;
        return SmartRoomAudio.SwiftMath.Max(0, Math.Ceiling(height - baseHeight));
    }
}
