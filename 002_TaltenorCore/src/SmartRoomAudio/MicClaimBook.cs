using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// Which peer's microphone is the room's pickup: the pure, time-parameterised core of the
/// election, kept apart from the tasks and the clock.
/// </summary>
/// <remarks>
/// Among peers whose claims arrived within 0.7 seconds, the loudest voice wins. Ties go to
/// the smaller identity. An incumbent that is still claiming keeps the pickup until a
/// challenger reaches 1.25 times its level.
/// </remarks>
public sealed class MicClaimBook
{
    /// <summary>
    /// HoldsThroughFarEnd is stored and reported, but the election below never reads it.
    /// </summary>
    readonly record struct Claim(double Score, bool HoldsThroughFarEnd, DateTimeOffset ArrivedAt);

    Dictionary<string, Claim> _claims = new();
    string? _incumbent;

    /// <summary>
    /// Note <paramref name="identity"/> claiming at level <paramref name="score"/>, arriving
    /// at <paramref name="at"/>. This replaces any earlier claim of the same identity.
    /// </summary>
    public void Record(string identity, double score, DateTimeOffset at, bool holdsThroughFarEnd = false) =>
        _claims[identity] = new Claim(score, holdsThroughFarEnd, at);

    /// <summary>
    /// Whether the claimer's claim bears the keep-holding request. An identity with no claim
    /// does not hold.
    /// </summary>
    public bool HoldsThroughFarEnd(string identity) =>
        _claims.TryGetValue(identity, out Claim claim) && claim.HoldsThroughFarEnd;

    /// <summary>
    /// Whether the claimer is still claiming — the lapse tested without running the election.
    /// </summary>
    public bool HasClaim(string identity) => _claims.ContainsKey(identity);

    /// <summary>
    /// Drop <paramref name="identity"/>'s claim, freeing the incumbency when the departing
    /// claim carried it.
    /// </summary>
    public void Release(string identity)
    {
        _claims.Remove(identity);
        if (_incumbent == identity) _incumbent = null;
    }

    /// <summary>
    /// The peer whose microphone the room records from at <paramref name="at"/>, once claims
    /// older than 0.7 seconds have lapsed. Null when none is claiming.
    /// </summary>
    public string? Holder(DateTimeOffset at)
    {
        // Lapse before electing, so a stale claim can neither lead nor keep the incumbency. A
        // claim exactly 0.7 seconds old still counts. HasClaim sees only the lapses applied by the
        // latest call here.
        _claims = _claims
            .Where(entry => SwiftMath.Seconds(at, entry.Value.ArrivedAt) <= 0.7)
            .ToDictionary(entry => entry.Key, entry => entry.Value);

        // The loudest score leads; ties on score fall to the smaller identity, so the
        // ordering is deterministic.
        string? leader = null;
        var leaderScore = 0.0;
        foreach (var (identity, claim) in _claims)
        {
            // Skip unless strictly louder, or equally loud with an ordinally smaller identity. The
            // first claim seen always leads, whatever its score.
            if (leader is not null && (claim.Score == leaderScore
                    ? string.CompareOrdinal(identity, leader) >= 0
                    : claim.Score <= leaderScore)) continue;
            leader = identity;
            leaderScore = claim.Score;
        }

        // Nobody claims any more: the incumbency lapsed with its claim.
        if (leader is null)
        {
            _incumbent = null;
            return null;
        }

        // A still-claiming incumbent at 0.4 keeps the pickup until the leader reaches 0.5.
        if (_incumbent is { } incumbent && incumbent != leader && _claims.TryGetValue(incumbent, out Claim incumbentClaim))
        {
            _incumbent = leaderScore >= incumbentClaim.Score * 1.25 ? leader : incumbent;
            return _incumbent;
        }
        // With no incumbent, a lapsed one, or the incumbent leading, the leader takes the pickup
        // outright.
        _incumbent = leader;
        return leader;
    }
}
