using System.Diagnostics;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// One animated value stepped by the caller each frame: a move runs from the value at its start to its
/// target along a cubic curve over a duration. Times are seconds on <see cref="Now"/>'s clock.
/// </summary>
public sealed class MotionTrack(double value)
{
    private double _from = value;
    private double _start;
    private double _duration;
    private CubicCurve _curve;

    /// <summary>The clock the tracks run on: seconds since an arbitrary start.</summary>
    public static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>Where the value is going (or is).</summary>
    public double Target { get; private set; } = value;

    /// <summary>Lands on a value at once.</summary>
    public void Set(double value)
    {
        _from = value;
        Target = value;
        _duration = 0;
    }

    /// <summary>Moves from wherever the value is now to <paramref name="target"/>.</summary>
    public void MoveTo(double target, double now, CubicCurve curve, double duration)
    {
        if (target == Target) return;
        _from = Value(now);
        Target = target;
        _start = now;
        _curve = curve;
        _duration = duration;
    }

    public bool IsMoving(double now) => _duration > 0 && now < _start + _duration;

    /// <summary>The value at a time.</summary>
    public double Value(double now)
    {
        if (!IsMoving(now)) return Target;
        var progress = _curve.Progress(Math.Clamp((now - _start) / _duration, 0, 1));
        return _from + (Target - _from) * progress;
    }
}
