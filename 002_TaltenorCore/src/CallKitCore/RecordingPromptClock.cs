namespace Taltenor.Core.CallKitCore;

/// <summary>
/// How much of the invitation is left and whether the fuse is burning, as two
/// plain values.
/// </summary>
public readonly record struct RecordingPromptClock
{
    /// <summary>A burning fuse from <paramref name="now"/> on, with the whole
    /// invitation unless <paramref name="remaining"/> is given.</summary>
    public RecordingPromptClock(DateTimeOffset now, TimeSpan? remaining = null)
    {
        // With no remaining given the fuse starts full at the 10-second Lifetime, so Fraction
        // begins at 1.
        Remaining = remaining ?? RecordingPromptRules.Lifetime;
        ResumedAt = now;
    }

    /// <summary>The invitation at rest.</summary>
    public static RecordingPromptClock Stopped(TimeSpan remaining) => new() { Remaining = remaining, ResumedAt = null };

    /// <summary>How much of the invitation was left as of the moment the fuse
    /// was last resumed or stopped.</summary>
    public TimeSpan Remaining { get; private init; }

    /// <summary>When the fuse was last resumed. Null while
    /// <see cref="IsPaused"/>.</summary>
    public DateTimeOffset? ResumedAt { get; private init; }

    public bool IsPaused => ResumedAt is null;

    /// <summary>What is left of the fuse at <paramref name="now"/>, never below zero.</summary>
    public TimeSpan RemainingAt(DateTimeOffset now)
    {
        if (ResumedAt is not { } since) return Remaining;
        // For example, with 10 s left and resumed at t, a read at t + 4 s gives 6 s. At t + 12 s
        // it would be −2 s and is clamped to zero.
        var remaining = Remaining - (now - since);
        return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
    }

    /// <summary>The track's fill at <paramref name="now"/>.</summary>
    public double Fraction(DateTimeOffset now) => RemainingAt(now) / RecordingPromptRules.Lifetime;

    /// <summary>Freezes the fuse, remembering how much of it was left. Stopping a
    /// stopped clock changes nothing.</summary>
    public RecordingPromptClock Paused(DateTimeOffset now)
    {
        if (ResumedAt is null) return this;
        // Folding the burned time into Remaining before clearing ResumedAt keeps a later resume
        // from counting the paused stretch.
        return this with { Remaining = RemainingAt(now), ResumedAt = null };
    }

    /// <summary>Burns the fuse from <paramref name="now"/> on. A no-op while
    /// already burning.</summary>
    public RecordingPromptClock Resumed(DateTimeOffset now)
    {
        // Resetting ResumedAt on a burning clock would hand back the time burned since it.
        return ResumedAt is null ? this with { ResumedAt = now } : this;
    }
}
