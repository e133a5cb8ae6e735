using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.Observation;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// Which participants each participant has reported being in a room with: the evidence the
/// same-room inference reads.
/// </summary>
/// <remarks>
/// A claim is a snapshot of one participant's own co-location. The sharer's set names its
/// own room mates. A claim expires <see cref="ClaimLifetime"/> seconds after it was recorded
/// unless it is renewed.
/// </remarks>
public sealed class RoomPresenceBook : ObservableObject
{
    public sealed record Claim(IReadOnlySet<string> With, DateTimeOffset At)
    {
        /// <summary>
        /// Claims compare by set content and time, not set reference. Hashing uses only the count,
        /// so equal sets always hash alike.
        /// </summary>
        public bool Equals(Claim? other) =>
            other is not null && At == other.At && With.SetEquals(other.With);

        public override int GetHashCode() => HashCode.Combine(At, With.Count);
    }

    /// <summary>
    /// How long, in seconds, a sharer's claim outlives her announcements, measured from the
    /// claim's <c>At</c>.
    /// </summary>
    public const double ClaimLifetime = 20.0;

    readonly System.TimeProvider _time;
    IReadOnlyDictionary<string, Claim> _claims;

    public RoomPresenceBook(System.TimeProvider? time = null)
    {
        _time = time ?? System.TimeProvider.System;
        _claims = new Dictionary<string, Claim>();
    }

    public IReadOnlyDictionary<string, Claim> Claims
    {
        get => _claims;
        // The dictionary is always swapped whole, never edited, and each swap raises a change
        // notification.
        private set { _claims = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Record that <paramref name="from"/> reports <paramref name="coLocatedWith"/>. The
    /// sharer itself is never counted. An empty set retracts the claim.
    /// </summary>
    public void Record(IEnumerable<string> coLocatedWith, string from, System.Nullable<System.DateTimeOffset> at = default)
    {
        // Names are compared ordinally and deduplicated. A sharer naming only herself retracts her
        // claim.
        var others = new HashSet<string>(coLocatedWith, StringComparer.Ordinal);
        others.Remove(from);
        if (others.Count == 0)
        {
            // Notify only when a claim is actually removed.
            if (_claims.ContainsKey(from))
                Claims = _claims.Where(entry => entry.Key != from).ToDictionary();
        }
        else Claims = new Dictionary<string, Claim>(_claims)
        {
            [from] = new Claim(others, at ?? _time.GetUtcNow()),
        };
    }

    /// <summary>
    /// Drop the claims <paramref name="keeping"/> no longer names. Also drop every claim that
    /// is at least <see cref="ClaimLifetime"/> seconds old at <paramref name="now"/>.
    /// </summary>
    public void Prune(IReadOnlySet<string> keeping, System.Nullable<System.DateTimeOffset> now = default)
    {
        var at = now ?? _time.GetUtcNow();
        var kept = _claims
            .Where(entry => keeping.Contains(entry.Key)
                && SwiftMath.Seconds(at, entry.Value.At) < ClaimLifetime)
            .ToDictionary();
        // kept is a subset of the current claims, so an equal count means nothing was dropped and
        // no notification is raised.
        if (kept.Count != _claims.Count) Claims = kept;
    }

    /// <summary>Drop every claim.</summary>
    public void Clear()
    {
        if (_claims.Count != 0) Claims = new Dictionary<string, Claim>();
    }

    /// <summary>
    /// The participants <paramref name="identity"/> shares a room with, in ordinal order.
    /// The local participant's set comes from <paramref name="localCoLocated"/>, and anyone
    /// else's from their claim. A mate counts only when its own claim names
    /// <paramref name="identity"/> back. Null when <paramref name="identity"/> has no claim.
    /// </summary>
    public static IReadOnlyList<string>? RoomMates(
        string identity, string? localIdentity, IReadOnlySet<string> localCoLocated,
        IReadOnlyDictionary<string, Claim> claims)
    {
        // The local participant's live set stands in for a claim, and an empty one counts as none.
        IReadOnlySet<string>? Claimed(string id) => id == localIdentity
            ? (localCoLocated.Count == 0 ? null : localCoLocated)
            : (claims.TryGetValue(id, out var claim) ? claim.With : null);
        if (Claimed(identity) is not { } mine) return null;
        // Only mutual naming counts: if A names B and C but only B names A, A's mates are just B.
        return mine.Order(StringComparer.Ordinal)
            .Where(mate => Claimed(mate)?.Contains(identity) == true).ToList();
    }
}
