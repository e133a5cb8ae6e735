using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows.Island;

/// <summary>
/// One interpolated coordinate: the number it will reach and the motion that
/// gets it there, which starts from wherever a change arrives while another is
/// still going.
/// </summary>
public sealed class IslandTween(double value)
{
    public static readonly CubicCurve Linear = new(0, 0, 1, 1);

    public static readonly CubicCurve EaseOut = new(0, 0, 0.58, 1);

    public static readonly CubicCurve EaseInOut = new(0.42, 0, 0.58, 1);

    private double _from = value;
    private double _start;
    private double _duration;
    private CubicCurve _curve = Linear;

    public double Target { get; private set; } = value;

    /// <remarks>
    /// Sampled by clock rather than by step, so a frame that runs late does not
    /// run the motion late.
    /// </remarks>
    public double Value(double now)
    {
        // A zero duration means the value is at rest. Set does this, and so does Retarget with a
        // non-positive duration, so every clock then reads Target.
        if (_duration <= 0)
        {
            return Target;
        }

        // This is the fraction of the run elapsed before the curve is applied: 0.15 s into a 0.30
        // s run gives 0.5.
        var progress = CubicTiming.Progress(_curve, (now - _start) / _duration);
        return _from + (Target - _from) * progress;
    }

    public bool IsRunning(double now) => _duration > 0 && now - _start < _duration;

    public void Set(double value)
    {
        _from = value;
        Target = value;
        _duration = 0;
    }

    public void Retarget(double target, double now, double duration, CubicCurve curve)
    {
        // An unchanged target leaves a running motion alone instead of restarting it from zero.
        if (target == Target)
        {
            return;
        }

        if (duration <= 0)
        {
            Set(target);
            return;
        }

        // This is sampled before Target and _start change, so a change mid-motion starts from
        // where the value is now and does not jump.
        _from = Value(now);
        Target = target;
        _start = now;
        _duration = duration;
        _curve = curve;
    }

    /// <summary>A value that jumps to where it starts and then moves to its target.</summary>
    public void Play(double from, double to, double now, double duration, CubicCurve curve)
    {
        // Set clears any running motion. When to equals from, Retarget's equal-target check
        // returns and the value stays at rest.
        Set(from);
        Retarget(to, now, duration, curve);
    }
}

/// <remarks>
/// The island's motions, in one place, so that each element does not carry
/// its own.
/// </remarks>
public static class IslandTransitions
{
    public const double HiddenScale = 0.001;

    public static (double Initial, CubicCurve Curve) Insertion =>
        (0.42, Tokens.Easings.Pop);

    public static (double Duration, CubicCurve Curve) Removal =>
        (0.30, Tokens.Easings.Settle);

    /// <summary>
    /// Without a known change, the removal's timing.
    /// </summary>
    public static (double Duration, CubicCurve Curve) Morph(IslandMotion? change) =>
        change is { } motion
            ? (IslandMotions.Duration(motion), IslandCurves.Points(IslandMotions.Curve(motion)))
            : (0.30, Tokens.Easings.Settle);

    /// <param name="widths">Each sibling's own width.</param>
    /// <returns>
    /// The left of each sibling and the group's total width, in island
    /// coordinates, with an 8-coordinate gap between siblings.
    /// </returns>
    public static (IReadOnlyList<double> Left, double Width) Place(
        IReadOnlyList<double> widths)
    {
        var left = new List<double>(widths.Count);
        var width = 0.0;
        for (var i = 0; i < widths.Count; i++)
        {
            if (i > 0)
            {
                // The gap goes before every sibling but the first: widths 40 and 60 give lefts 0
                // and 48 and a width of 108.
                width += 8;
            }

            left.Add(width);
            width += widths[i];
        }

        return (left, width);
    }

    /// <param name="left">A left edge in island coordinates.</param>
    /// <param name="groupWidth">The island's own width, which the element is centred in.</param>
    public static double FromCentre(double left, double groupWidth) =>
        left - groupWidth / 2;

    /// <summary>
    /// This undoes FromCentre: a left of 10 in a group of 100 is -40 from the centre, and that
    /// comes back to 10.
    /// </summary>
    public static double Left(double fromCentre, double groupWidth) =>
        fromCentre + groupWidth / 2;
}

/// <remarks>
/// The poll pill's one bump: a ramp to 1.14 over 34% of the run and back down
/// over the rest.
/// </remarks>
public static class PollBump
{
    public const double Peak = 1.14;
    public const double PeakAt = 0.34;

    public static double Duration => 0.41;

    public static readonly CubicCurve Half = new(1.0 / 3, 0, 2.0 / 3, 1);

    /// <param name="elapsed">Seconds since the bump began, non-positive when dormant.</param>
    public static double Scale(double elapsed)
    {
        var up = Duration * PeakAt;
        if (elapsed <= 0 || elapsed >= Duration)
        {
            return 1;
        }

        return elapsed <= up
            ? 1 + (Peak - 1) * Ease(elapsed / up)
            : Peak + (1 - Peak) * Ease((elapsed - up) / (Duration - up));
    }

    private static double Ease(double t) => t * t * (3 - 2 * t);

    /// <summary>
    /// Only on a change: the first count seen does not bump.
    /// </summary>
    public static bool Plays(int? previousVoters, int voters) =>
        previousVoters is int before && before != voters;
}
