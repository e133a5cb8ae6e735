namespace Taltenor.Core.Devices;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Decides what to do when a live capture or playback stream turns out to be dead.
/// Pure time logic — no audio, no clock of its own.
///
/// A stream dies and is re-opened against the chosen device at most
/// <see cref="Limit"/> times per rolling <see cref="Window"/>; past that the fallback
/// to the system default stands.
///
/// Thread: <see cref="Decide"/> is callable from any thread; a <see cref="Lock"/>
/// guards the log. Tests inject a clock and drive the sequences synchronously.
/// </summary>
public sealed class AudioStreamRecovery
{
    /// <summary>At most this many swap-backs per <see cref="Window"/>.</summary>
    public const int Limit = 5;

    /// <summary>The rolling window the limit applies to.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    /// <summary>How long to wait after a device loss before re-resolving the chosen
    /// device.</summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(400);

    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly List<DateTimeOffset> _reopens = [];

    public AudioStreamRecovery(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>What recovery from a dead stream is allowed to do now.</summary>
    public enum Decision
    {
        /// <summary>Re-open against the chosen device (it is still listed).</summary>
        ReopenChosen,

        /// <summary>Take the system default — the device is gone, or re-opening has
        /// been allowed <see cref="Limit"/> times this <see cref="Window"/>.</summary>
        FallBackToDefault,
    }

    /// <summary>
    /// Decide what a dying stream's recovery does, and spend the attempt. A loss of
    /// the CHOSEN device always falls back — the retries are for flakiness. A device
    /// that is still listed retries at most <see cref="Limit"/> times within any
    /// <see cref="Window"/>, then falls back; a log already at the limit answers
    /// <see cref="Decision.FallBackToDefault"/> without spending an attempt.
    /// </summary>
    public Decision Decide(bool stillListed)
    {
        // A device that is no longer listed falls back before the log is touched, so a lost device
        // never spends one of the Limit attempts.
        if (!stillListed) return Decision.FallBackToDefault;

        var now = _time.GetUtcNow();
        using var scope = _lock.EnterScope();
        // Entries exactly Window old are dropped too. With reopens at 0s to 4s, a call at 59s
        // falls back, and at 60s the 0s entry expires and one reopen is allowed again.
        _reopens.RemoveAll(at => now - at >= Window);
        // A refusal records nothing, so repeated refusals do not push the window forward.
        if (_reopens.Count >= Limit) return Decision.FallBackToDefault;

        _reopens.Add(now);
        return Decision.ReopenChosen;
    }
}
