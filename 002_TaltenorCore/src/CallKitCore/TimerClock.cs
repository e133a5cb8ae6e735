using System;
using System.Globalization;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Pure timer maths shared by the platform clients.
/// Everything is computed in double milliseconds; formatting is mm:ss.
/// </summary>
public static class TimerClock
{
    /// A running timer at or below this many seconds reads as a warning.
    public const int WarningSeconds = 10;

    /// serverNow ~= hostClockMs + offsetMs. Centered single-sample estimate;
    /// assumes symmetric request latency. floor(x + 0.5), not nearbyint.
    public static double OffsetMs(double serverNow, double requestStart, double requestEnd)
    {
        // Start 1000, end 1200 and server 5000 give a midpoint of 1100 and an offset of 3900.
        // Halves round upward, so -2.5 becomes -2.
        return Math.Floor(serverNow - ((requestStart + requestEnd) / 2) + 0.5);
    }

    /// <exception cref="InvalidOperationException">The timer is neither running nor paused.</exception>
    public static Reading Read(TimerEvent timer, double nowMs, double offsetMs)
    {
        // Both branches clamp to 0, so RemainingMs is never negative.
        var remainingMs = timer.State switch
        {
            TimerEvent.TimerState.Running runningState => Math.Max(0, runningState.EndsAt - (nowMs + offsetMs)),
            TimerEvent.TimerState.Paused paused => Math.Max(0, paused.RemainingMs),
            _ => throw new InvalidOperationException("A timer is running or paused.")
        };
        var running = timer.State is TimerEvent.TimerState.Running;
        // Ceiling means 9001 ms reads as 10 s, and 0 s appears only at exactly 0 ms.
        var remainingSeconds = (int)Math.Ceiling(remainingMs / 1_000);

        // Fraction of the duration still remaining, clamped to [0, 1].
        var progress = timer.DurationMs > 0
            ? Math.Min(1, Math.Max(0, remainingMs / timer.DurationMs))
            : 0;

        // Only a running timer can finish or warn. A paused timer at 0 is neither, and warnings
        // cover 1–10 s.
        var isFinished = running && remainingMs <= 0;
        return new Reading(
            RemainingMs: remainingMs,
            RemainingSeconds: remainingSeconds,
            IsFinished: isFinished,
            IsWarning: running && remainingSeconds > 0 && remainingSeconds <= WarningSeconds,
            Progress: progress,
            Display: FormatMinSec(remainingSeconds));
    }

    /// mm:ss with seconds zero-padded below 10.
    public static string FormatMinSec(int totalSeconds)
    {
        // Negative input shows as "0:00". Minutes are never padded: 65 becomes "1:05", 600 becomes
        // "10:00".
        var total = Math.Max(0, totalSeconds);
        var seconds = total % 60;
        // The padding threshold is WarningSeconds. It gives correct mm:ss only while that constant
        // is 10.
        return string.Create(CultureInfo.InvariantCulture, $"{total / 60}:{(seconds < WarningSeconds ? "0" : "")}{seconds}");
    }

    /// Whole-second-rounded setup length; whole minutes read as "N min",
    /// anything else as the running-timer format at duration.
    public static TimerLengthLabel LengthLabel(double durationMs)
    {
        // 89500 ms rounds to 90 s, shown as "1:30". 120000 ms gives Minutes(2), and 0 gives
        // Clock("0:00").
        var seconds = Math.Max(0, (int)Math.Floor((durationMs / 1_000) + 0.5));
        return seconds > 0 && seconds % 60 == 0
            ? new TimerLengthLabel.Minutes(seconds / 60)
            : new TimerLengthLabel.Clock(FormatMinSec(seconds));
    }

    /// +1:00 step for a running or paused timer: caps at just under one hour.
    public static double AddMinuteMs(int remainingSeconds)
    {
        const int maximumSeconds = (60 * 60) - 1;
        // Remaining 100 s gives 60000, remaining 3550 s gives 49000, and 3599 s or more gives 0.
        return Math.Max(0, Math.Min(60, maximumSeconds - remainingSeconds)) * 1_000;
    }

    public sealed record Reading(
        double RemainingMs,
        int RemainingSeconds,
        bool IsFinished,
        bool IsWarning,
        double Progress,
        string Display);

    public abstract record TimerLengthLabel
    {
        /// <summary>
        /// The private constructor limits subtypes to the two nested records.
        /// </summary>
        private TimerLengthLabel()
        {
        }

        public sealed record Minutes(int Count) : TimerLengthLabel;
        public sealed record Clock(string Text) : TimerLengthLabel;
    }
}
