using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.CallKitCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// A participant in the current call, projected by an app from its LiveKit state.
/// <para>
/// The optional fields default to a quiet state instead of <see langword="null"/>.
/// </para>
/// </summary>
public sealed class CallParticipant : ILayoutParticipant, IMenuParticipant, IEquatable<CallParticipant>
{
    /// <summary>
    /// A null bubbleGradient becomes the Waiting gradient, so BubbleGradient is never null.
    /// </summary>
    public CallParticipant(
        string id,
        string displayName,
        bool isLocal,
        bool isSpeaking,
        bool isMicrophoneEnabled,
        bool isCameraEnabled,
        CallConnectionQuality connectionQuality,
        double volume,
        double hue,
        IVideoTrack? videoTrack,
        bool isRoomCreator,
        bool isVideoLocallyHidden,
        string avatarKey,
        BubbleGradients.Paint? bubbleGradient = null,
        bool isMutedForAll = false)
    {
        Id = id;
        DisplayName = displayName;
        IsLocal = isLocal;
        IsSpeaking = isSpeaking;
        IsMicrophoneEnabled = isMicrophoneEnabled;
        IsCameraEnabled = isCameraEnabled;
        ConnectionQuality = connectionQuality;
        Volume = volume;
        Hue = hue;
        VideoTrack = videoTrack;
        IsRoomCreator = isRoomCreator;
        IsVideoLocallyHidden = isVideoLocallyHidden;
        AvatarKey = avatarKey;
        BubbleGradient = bubbleGradient ?? Taltenor.Core.DesignSystem.BubbleGradient.Waiting;
        IsMutedForAll = isMutedForAll;
    }

    /// <summary>The participant's LiveKit identity.</summary>
    public string Id { get; }
    public string DisplayName { get; }
    public bool IsLocal { get; }

    public bool IsSpeaking { get; }

    public bool IsMicrophoneEnabled { get; }
    public bool IsCameraEnabled { get; }

    public CallConnectionQuality ConnectionQuality { get; }
    public double Volume { get; }

    public double Hue { get; }

    public IVideoTrack? VideoTrack { get; }

    public bool IsRoomCreator { get; }

    /// <summary>
    /// Locally hid the incoming video.
    /// </summary>
    public bool IsVideoLocallyHidden { get; }

    /// <summary>
    /// A stable key into the user's picture collection.
    /// </summary>
    public string AvatarKey { get; }

    public BubbleGradients.Paint BubbleGradient { get; }

    /// <summary>
    /// The room creator muted this participant and has not released them yet.
    /// </summary>
    public bool IsMutedForAll { get; }

    /// <summary>
    /// This is derived from the LiveKit identity, so it never disagrees with Id.
    /// </summary>
    public bool IsGuest => LiveKitIdentity.IsGuest(Id);

    /// <summary>
    /// Whether the "muted manually" badge should be shown: the mark and the muted microphone must both hold.
    /// </summary>
    public bool ShowsMutedForAllBadge => MutedForAll.ShowsBadge(IsMutedForAll, !IsMicrophoneEnabled);

    /// <summary>
    /// The video track is compared by Sid and the gradient by Id. A new object for the same track
    /// or gradient therefore still counts as equal.
    /// </summary>
    public bool Equals(CallParticipant? other)
    {
        return other is not null && Id == other.Id && DisplayName == other.DisplayName
            && IsLocal == other.IsLocal
            && IsSpeaking == other.IsSpeaking
            && IsMicrophoneEnabled == other.IsMicrophoneEnabled
            && IsCameraEnabled == other.IsCameraEnabled
            && ConnectionQuality == other.ConnectionQuality
            && Volume == other.Volume
            && Hue == other.Hue
            && VideoTrack?.Sid == other.VideoTrack?.Sid
            && AvatarKey == other.AvatarKey
            && IsRoomCreator == other.IsRoomCreator
            && IsVideoLocallyHidden == other.IsVideoLocallyHidden
            && BubbleGradient.Id == other.BubbleGradient.Id
            && IsMutedForAll == other.IsMutedForAll;
    }

    public override bool Equals(object? obj) => Equals(obj as CallParticipant);

    /// <summary>
    /// The hash uses a subset of the fields Equals compares. Equal participants therefore always
    /// hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, DisplayName, IsLocal, IsSpeaking, IsMicrophoneEnabled, IsCameraEnabled,
            ConnectionQuality, Volume);

    /// <summary>
    /// Null equals only null.
    /// </summary>
    public static bool operator ==(CallParticipant? lhs, CallParticipant? rhs) => lhs?.Equals(rhs) ?? rhs is null;
    public static bool operator !=(CallParticipant? lhs, CallParticipant? rhs) => !(lhs == rhs);

    public override string ToString() => $"CallParticipant({Id}, {DisplayName})";

    /// <summary>
    /// Order matters: the same people in a different order are not the same roster.
    /// </summary>
    public static bool SameRoster(IReadOnlyList<CallParticipant> lhs, IReadOnlyList<CallParticipant> rhs) =>
        lhs.Count == rhs.Count && lhs.Zip(rhs).All(pair => pair.First == pair.Second);

    public sealed record OrderKey(string Identity, DateTimeOffset? JoinedAt);

    /// <summary>
    /// LiveKit identities in room order, with ourselves up front.
    /// <para>
    /// Oldest participants first, so everyone sees the same layout.
    /// Identities that are not visible participants are dropped.
    /// </para>
    /// </summary>
    /// <remarks>
    /// A missing join time sorts after the known ones,
    /// and identical ones fall back to identity, so the arrangement is fully deterministic.
    /// </remarks>
    public static IReadOnlyList<string> VisibleOrder(string? local, IEnumerable<OrderKey> remote)
    {
        // Identities that are not visible participants are dropped before sorting.
        var visible = remote.Where(key => LiveKitIdentity.IsVisibleParticipant(key.Identity)).ToList();
        // Known join times sort oldest first, missing ones sort after, and ties go by ordinal
        // identity. So A at 10:00, B with no time and C at 09:00 give C, A, B.
        visible.Sort((lhs, rhs) =>
        {
            if (lhs.JoinedAt is { } left && rhs.JoinedAt is { } right && left != right)
                return left < right ? -1 : 1;
            if (lhs.JoinedAt is null && rhs.JoinedAt is not null) return 1;
            if (lhs.JoinedAt is not null && rhs.JoinedAt is null) return -1;
            return string.CompareOrdinal(lhs.Identity, rhs.Identity);
        });
        var visibleIdentities = visible.Select(key => key.Identity).ToList();
        // The local identity is not filtered for visibility. When given, it always comes first and
        // is removed from the remote list.
        if (local is null) return visibleIdentities;
        var ordered = new List<string> { local };
        ordered.AddRange(visibleIdentities.Where(identity => identity != local));
        return ordered;
    }

    /// <summary>
    /// The participants themselves in the same order, ourselves up front.
    /// </summary>
    public static IReadOnlyList<IParticipant> Ordered(
        ILocalParticipant? local, IReadOnlyList<IRemoteParticipant> remote)
    {
        var byIdentity = new Dictionary<string, IParticipant>(StringComparer.Ordinal);
        foreach (var participant in remote)
        {
            // Remotes without an identity can't be looked up and are skipped. A later duplicate
            // overwrites an earlier one.
            if (participant.Identity is { } identity) byIdentity[identity] = participant;
        }

        var localIdentity = local?.Identity;
        // The local participant replaces any remote sharing its identity.
        if (localIdentity is not null && local is not null) byIdentity[localIdentity] = local;

        // Ordered identities with no entry in the map yield null, and OfType drops them.
        return VisibleOrder(localIdentity, remote.Select(participant =>
                new OrderKey(participant.Identity ?? "", participant.JoinedAt)))
            .Select(identity => byIdentity.GetValueOrDefault(identity))
            .OfType<IParticipant>()
            .ToList();
    }
}

/// <summary>
/// The room creator's "mute for everyone" mark, carried as a participant attribute.
/// </summary>
public static class MutedForAll
{
    public const string Attribute = "mutedForAll";
    public const string Value = "1";
    public const double RetryAfter = 5;

    public static readonly (double Delay, double Retry) FallbackDelay = (0.5, 3);

    /// <summary>
    /// Only the exact value "1" marks a participant. A missing attribute or any other value does
    /// not.
    /// </summary>
    public static bool IsMarked(IReadOnlyDictionary<string, string> attributes) =>
        attributes.TryGetValue(Attribute, out var value) && value == Value;

    /// <summary>
    /// Whether the "Muted manually" badge is shown: only while the person is BOTH marked for the call
    /// <b>and</b> muted.
    /// </summary>
    public static bool ShowsBadge(bool isMarked, bool isMicrophoneMuted) => isMarked && isMicrophoneMuted;

    /// <summary>
    /// Who to clear: participants still marked whose microphone is enabled again.
    /// <para>
    /// Non-members get nothing.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Clear> Clears(
        IEnumerable<CallParticipant> roster, bool isMember) =>
        !isMember
            ? Array.Empty<Clear>()
            : roster
                .Where(participant => participant.IsMutedForAll && participant.IsMicrophoneEnabled)
                .Select(participant => new Clear(participant.Id, participant.IsLocal))
                .ToList();

    /// <param name="Identity">The LiveKit identity.</param>
    /// <param name="IsLocal">This is our own microphone, not a remote participant's.</param>
    public sealed record Clear(string Identity, bool IsLocal);
}

/// <summary>
/// The per-participant metadata this client writes and reads back.
/// </summary>
public sealed record ParticipantMetadata
{
    public string? NetworkGroupId { get; init; }
    public bool? Creator { get; init; }
    public string? AvatarUrl { get; init; }
    public string? BubbleGradient { get; init; }

    /// <summary>
    /// Null metadata gives null without decoding. Otherwise the string is decoded from its UTF-8
    /// bytes.
    /// </summary>
    public static ParticipantMetadata? Parse(string? metadata) =>
        metadata is null
            ? null : APIClient.WireJson.TryDecode<ParticipantMetadata>(
                System.Text.Encoding.UTF8.GetBytes(metadata), APIClient.WireJson.Plain);
}
