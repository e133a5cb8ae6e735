using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The entire visual argument for one speaker orb, as <b>facts.</b>
///
/// <para>
/// Every field is a fact about the orb: size, hue, display name, speaking,
/// muted, highlighted, hand raised, the local-only mutes, screen share, the
/// tile's room-mates, screen tile, connection quality, the reaction and the
/// transient label.
/// </para>
///
/// <para>
/// <b>This is a <c>record</c>, deliberately.</b> Its compiler-generated
/// <c>==</c> compares every field, so a state can be compared with the one
/// pushed before it. <see cref="SameFacts"/> is the same comparison with one
/// deliberate exception: it disregards <b>list identity</b> of
/// <see cref="RoomMates"/>, which a plain record <c>==</c> compares by reference.
/// </para>
/// </summary>
public sealed record BubbleState(double Size, double Hue, string DisplayName)
{
    public bool IsSpeaking { get; init; }
    public bool IsMuted { get; init; }

    public bool IsHighlighted { get; init; }

    public bool IsHandRaised { get; init; }
    public bool IsLocallyMuted { get; init; }
    public bool IsMutedForAll { get; init; }
    public bool IsScreenSharing { get; init; }

    /// <summary>People behind this tile when it represents more than one.</summary>
    public IReadOnlyList<string> RoomMates { get; init; }

    /// <summary>This tile is someone's shared screen shown as its own orb.</summary>
    public bool IsScreenTile { get; init; }

    public CallConnectionQuality ConnectionQuality { get; init; }

    /// <summary>The reaction riding this tile, if any.</summary>
    public string? Reaction { get; init; }

    public string? TransientLabel { get; init; }

    public bool IsBare { get; init; }

    /// <summary>
    /// Whether two states are the same <b>facts</b>, regardless of list
    /// identity.
    ///
    /// The fast branch is plain record equality, so <c>RoomMates</c> is only
    /// inspected by content when the record equality fails.
    /// </summary>
    public static bool SameFacts(BubbleState a, BubbleState b)
    {
        // This also covers both RoomMates being null or the same instance. Past here, a null list
        // on either side means the facts differ, since equal lists would already have matched.
        if (a == b) return true;

        // RoomMates may arrive as different list instances holding the same
        // names; compare them by content, then compare everything else with
        // the lists made identical.
        if (a.RoomMates is null || b.RoomMates is null ||
            !a.RoomMates.SequenceEqual(b.RoomMates))
            return false;

        // `with` binds tighter than `==`, so this compares a against a copy of b carrying a's
        // list; the record's equality then sees the same reference, and the other fields alone
        // decide.
        return a == b with { RoomMates = a.RoomMates };
    }
}
