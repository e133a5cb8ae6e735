namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// The retry pacing for starting audio capture: each failed attempt doubles the pause, from
/// <see cref="First"/> up to <see cref="Longest"/>, and after <see cref="FailureLimit"/> failures
/// the caller gives up until <see cref="Reset"/>.
/// </summary>
public sealed class EarsRetry
{
    /// <summary>The pause after the first failure.</summary>
    public static readonly TimeSpan First = TimeSpan.FromMilliseconds(200);
    /// <summary>The longest pause between attempts.</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromSeconds(10);
    /// <summary>How many failures are tolerated before giving up.</summary>
    public const int FailureLimit = 10;

    private TimeSpan _pause = First;
    /// <summary>
    /// MinValue lets the very first attempt go immediately.
    /// </summary>
    private DateTimeOffset _notBefore = DateTimeOffset.MinValue;
    private int _failures;

    /// <summary>
    /// After ten failures MayTry is false whatever the time, until Reset.
    /// </summary>
    public bool GaveUp => _failures >= FailureLimit;

    /// <summary>Whether another attempt may be made now: not given up, and the pause served.</summary>
    public bool MayTry(DateTimeOffset now) => !GaveUp && now >= _notBefore;

    /// <summary>Records a failed attempt: doubles the pause toward <see cref="Longest"/>.
    /// Returns the pause that was just served, for the debug log.</summary>
    public TimeSpan Failed(DateTimeOffset now)
    {
        _failures++;
        // The current pause is served first, then doubled. Successive waits are 200, 400, 800,
        // 1600, 3200 and 6400 ms, then 10 s from then on.
        var served = _pause;
        _notBefore = now + served;
        _pause = TimeSpan.FromTicks(Math.Min(served.Ticks * 2, Longest.Ticks));
        return served;
    }

    /// <summary>Clears the pause and the failure budget.</summary>
    public void Reset()
    {
        _pause = First;
        _notBefore = DateTimeOffset.MinValue;
        _failures = 0;
    }
}
