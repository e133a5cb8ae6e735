namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// One co-location probe of a remote peer: how well the two fingerprints correlate, and how
/// loud the audio was on each side.
/// </summary>
public readonly record struct VerdictProbe(double Score, double RemoteLevelDbFs, double LocalLevelDbFs)
{
    /// <summary>The audibility gate — is either side loud enough to read at all?</summary>
    public bool IsAudible => RemoteLevelDbFs > -45 || LocalLevelDbFs > -45;
}

/// <summary>
/// The mutable state of one remote peer's co-location verdict.
///
/// Confirmation is immediate. An inaudible probe is inconclusive and leaves the run untouched.
/// An audible probe below the ruling line (<c>score &lt; 0.35</c>) counts as a miss, and only the
/// fourth consecutive miss rules the peer out. A mid-range probe — below the confirmation bar
/// but above the ruling line — resets the run: ambiguity means uncertain, never a lost run.
/// </summary>
public struct PeerVerdictState : IEquatable<PeerVerdictState>
{
    public int Misses { get; private set; }

    public PeerVerdictState()
    {
        Misses = 0;
    }

    /// <summary>One probe's verdict. <c>confirmScore</c> is the caller's effective
    /// confirmation bar.</summary>
    public CoLocationVerdict Apply(VerdictProbe probe, double confirmScore = 0.75)
    {
        // Confirmation is checked before audibility, so a high score confirms even when both sides
        // are quiet.
        if (probe.Score >= confirmScore)
        {
            Misses = 0;
            return CoLocationVerdict.Confirmed;
        }
        if (!probe.IsAudible) return CoLocationVerdict.Pending; // inconclusive ≠ ruled out

        // A score of exactly 0.35 is mid-range and resets the run.
        if (probe.Score < 0.35)
        {
            Misses += 1;
            // Misses 1 to 3 stay Pending and the fourth rules the peer out. Misses keeps counting,
            // so each further miss also returns RuledOut until a reset.
            return Misses < 4 ? CoLocationVerdict.Pending : CoLocationVerdict.RuledOut;
        }
        Misses = 0; // mid-range: ambiguity means uncertain, never a lost run
        return CoLocationVerdict.Pending;
    }

    /// <summary>
    /// Equality and the hash rest on Misses alone.
    /// </summary>
    public readonly bool Equals(PeerVerdictState other) => this.Misses == other.Misses;

    public override readonly bool Equals(object obj) => obj is PeerVerdictState other && this.Equals(other);
    public override readonly int GetHashCode() => this.Misses;
    public static bool operator ==(PeerVerdictState left, PeerVerdictState right) => left.Equals(right);
    public static bool operator !=(PeerVerdictState left, PeerVerdictState right) => !left.Equals(right);
}
