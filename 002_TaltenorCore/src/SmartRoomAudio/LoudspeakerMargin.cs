using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// How loud your own voice is against what your speakers are playing.
/// Levels of each are sampled about a fifth of a second apart, and the most
/// recent ones are kept. With fewer than ten of either there is nothing to
/// say, and no margin is given.
/// </summary>
public sealed class LoudspeakerMargin
{
    public const double SampleInterval = 0.2;
    public const int SamplesKept = 150;
    public const int MinSamples = 10;
    /// <summary>How far your own voice must sit above your playback for the two to be told apart on their own.</summary>
    public const double KeepMarginDb = 12.0;
    /// <summary>How far above anything else your own voice must be before it may promote a burst on its own.</summary>
    public const double TalkingGateDb = 3.0;

    private readonly List<double> _playback = new();
    private readonly List<double> _own = new();
    private DateTimeOffset _lastPlaybackAt = SwiftMath.DistantPast;
    private DateTimeOffset _lastOwnAt = SwiftMath.DistantPast;

    /// <summary>Recent playback levels in dBFS; each about a fifth of a second.</summary>
    public IReadOnlyList<double> Playback => _playback;

    /// <summary>The same, of your own voice.</summary>
    public IReadOnlyList<double> Own => _own;

    public void NotePlayback(double levelDb, DateTimeOffset at)
    {
        // Non-finite levels are skipped without moving the clock, so silence read by
        // RollingAudio.LevelDbFs as negative infinity is never kept. Samples closer than
        // SampleInterval to the last kept one are dropped, which holds the rate near five per
        // second.
        if (!double.IsFinite(levelDb) || SwiftMath.Seconds(at, _lastPlaybackAt) < SampleInterval)
        {
            return;
        }

        _lastPlaybackAt = at;
        Push(levelDb, _playback);
    }

    public void NoteOwnVoice(double levelDb, DateTimeOffset at)
    {
        if (!double.IsFinite(levelDb) || SwiftMath.Seconds(at, _lastOwnAt) < SampleInterval)
        {
            return;
        }

        _lastOwnAt = at;
        Push(levelDb, _own);
    }

    /// <summary>
    /// How much louder your own voice usually reads than your playback,
    /// in decibels, both judged at their middle; null when there is not
    /// enough of either to say.
    /// </summary>
    public double? MarginDb
    {
        get
        {
            if (_own.Count < MinSamples || _playback.Count < MinSamples)
            {
                return null;
            }

            return Percentile(_own, 0.5) - Percentile(_playback, 0.5);
        }
    }

    /// <summary>
    /// Whether a burst this loud may keep a decision that playback put in doubt:
    /// only when your voice sits well enough above your playback, and the burst
    /// is above the playback's nineties by the talking gate.
    /// </summary>
    public bool MayHoldThroughFarEnd(double recentLevelDb)
    {
        // An unknown margin or one under KeepMarginDb never holds.
        if (MarginDb is not { } margin || margin < KeepMarginDb || !double.IsFinite(recentLevelDb))
        {
            return false;
        }

        // For example, with a playback ninetieth percentile of -30 dBFS, the burst must reach -27
        // dBFS.
        return recentLevelDb >= Percentile(_playback, 0.9) + TalkingGateDb;
    }

    private static void Push(double value, List<double> values)
    {
        values.Add(value);
        if (values.Count > SamplesKept)
        {
            // Oldest values go first; 150 samples a fifth of a second apart is about 30 seconds.
            values.RemoveRange(0, values.Count - SamplesKept);
        }
    }

    private static double Percentile(List<double> values, double fraction)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);
        // Nearest rank on a sorted copy, leaving stored order intact for Push. With 10 samples,
        // 0.9 gives 8.1, so index 8.
        return sorted[(int)SwiftMath.Rounded(fraction * (sorted.Length - 1))];
    }
}
