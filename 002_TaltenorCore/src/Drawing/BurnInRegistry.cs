using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.Drawing;

/// <summary>Each drawer's last "my overlay is open" claim. The overlay announces at	<see cref="AnnounceInterval"/> while it is up; a claim unheard-from for	<see cref="Expiry"/> is gone, so nothing has to announce "off" for the	disappearance to register.</summary>
public struct BurnInRegistry
{
    /// <summary>How often an open overlay re-announces itself.</summary>
    public static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(2);

    /// <summary>How long a claim lasts without being heard again.</summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(5);

    // A mutable struct still needs its default to be usable, and the field's own
    // initializer never runs for the implicit default instance.
    private Dictionary<string, DateTimeOffset>? _claims;

    /// <summary>
    /// The explicit constructor gives a new instance its dictionary. default(BurnInRegistry) still
    /// starts with a null one.
    /// </summary>
    public BurnInRegistry()
    {
        _claims = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Writing members go through this, so a default instance gets a dictionary on its first write.
    /// </summary>
    private Dictionary<string, DateTimeOffset> Claims =>
        _claims ??= new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

    /// <summary>Records who is burning in which share.</summary>
    /// <param name="shareId">Whose overlay.</param>
    /// <param name="active"><c>true</c> to (re)start that claim's clock,	<c>false</c> to drop it at once.</param>
    /// <param name="at">When the claim was heard; <c>null</c> is now.</param>
    public void Note(string shareId, bool active, DateTimeOffset? at = null)
    {
        var now = at ?? TimeProvider.System.GetUtcNow();
        // Copies the dictionary and swaps the copy in instead of editing it in place. Copies of
        // this struct share one dictionary reference, so an in-place edit would show up in every
        // earlier copy.
        var next = new Dictionary<string, DateTimeOffset>(Claims, StringComparer.Ordinal);
        if (active)
            next[shareId] = now;
        else
            next.Remove(shareId);
        _claims = next;
    }

    /// <summary><c>true</c> while any unexpired claim names <paramref name="shareId"/>.</summary>
    public readonly bool IsBurnedIn(string shareId, DateTimeOffset? at = null)
    {
        var now = at ?? TimeProvider.System.GetUtcNow();
        // A readonly member cannot assign through Claims, so a null dictionary here just means no
        // claim.
        return _claims is not null
            && _claims.TryGetValue(shareId, out var heard)
            && now - heard < Expiry;
    }

    /// <summary>Drops every claim older than <see cref="Expiry"/>.</summary>
    public void RemoveExpired(DateTimeOffset? at = null)
    {
        var now = at ?? TimeProvider.System.GetUtcNow();
        // Rebuilt rather than pruned in place, for the same reason as in Note. It keeps the
        // ordinal comparer so lookups match.
        _claims = Claims
            .Where(claim => now - claim.Value < Expiry)
            .ToDictionary(claim => claim.Key, claim => claim.Value, StringComparer.Ordinal);
    }

    public void Clear() { _claims = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal); }
}
