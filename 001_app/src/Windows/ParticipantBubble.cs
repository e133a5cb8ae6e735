using Microsoft.UI.Xaml;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.App.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// Builds and keeps a person's bubble - the round thing with a face, a name and a hand.
/// Core's bubble math decides which doodle ring and how big the sound-dot is; this owns the controls.
public static class ParticipantBubble
{
    /// <summary>
    /// Maps call and participant state onto the bubble's display state; isLocked marks a pinned
    /// bubble.
    /// </summary>
    public static BubbleState State(CallSession session, CallParticipant participant, double size, bool isLocked = false)
        => new(size, participant.Hue, participant.DisplayName)
        {
            IsSpeaking = participant.IsSpeaking,
            IsMuted = !participant.IsMicrophoneEnabled,
            IsHighlighted = participant.IsLocal,
            IsHandRaised = session.Presence.RaisedHands.Contains(participant.Id),
            IsLocallyMuted = participant.Volume == 0,
            IsMutedForAll = participant.IsMutedForAll,
            IsScreenSharing = session.ScreenShares.Any(share => share.ParticipantIdentity == participant.Id),
            RoomMates = session.RoomMates(participant),
            ConnectionQuality = participant.ConnectionQuality,
            // A reaction doodle is a moment, not a state: not drawn on a pinned bubble.
            Reaction = isLocked ? null : session.Presence.Reactions.GetValueOrDefault(participant.Id),
            // "Your mic is off", for a beat when you open the app with it off - the mic dot was all
            // there was, and easy to miss.
            TransientLabel = participant.IsLocal && !isLocked ? session.OwnTransientLabel : null,
            // A pinned screen share is framed content, not a clickable ball: no drop shadow, no gloss.
            IsBare = isLocked
        };

    /// The bubble's visual: a live video face, or the photo fallback when there is no video.
    public static FrameworkElement Face(CallSession session, CallParticipant participant, double size, FrameworkElement? current = null)
    {
        // With a video track, an existing video face is updated in place rather than rebuilt.
        if (BubbleVideo.Track(participant) is not null)
        {
            if (current is ParticipantVideoFace kept) { kept.Update(participant); return kept; }
            return new ParticipantVideoFace(participant, size, session.DeviceSettings);
        }
        (current as ParticipantVideoFace)?.Dispose();
        // A fallback is reused when its name, avatar key and gradient id still match, and rebuilt
        // otherwise.
        return current is not null && IsFallbackFor(current, participant) ? current : Fallback(participant, size);
    }

    public static FrameworkElement Fallback(CallParticipant participant, double size) => new BubbleFallback(
        participant.DisplayName, AppEnvironment.ResolveAvatarUrl(participant.AvatarKey), participant.BubbleGradient, size)
    { Tag = new FallbackFacts(participant.DisplayName, participant.AvatarKey, participant.BubbleGradient.Id) };

    public static bool IsFallbackFor(FrameworkElement face, CallParticipant participant)
        => face is BubbleFallback && face.Tag is FallbackFacts facts
        && facts == new FallbackFacts(participant.DisplayName, participant.AvatarKey, participant.BubbleGradient.Id);

    public static ParticipantTile Make(
        CallSession session, CallParticipant participant, double size, Localization l,
        bool isLocked = false, bool yieldsDragToWindow = false, Action? onNeedsFullSize = null, ParticipantTileInteraction? interaction = null, bool keepsDark = false)
    {
        var bubble = new BubbleView(State(session, participant, size, isLocked), participant.BubbleGradient, Face(session, participant, size), l);
        return new ParticipantTile(bubble, interaction ?? ParticipantBubbleActions.Interaction(session, participant, size, l, yieldsDragToWindow, onNeedsFullSize), l, keepsDark);
    }

    /// Grid-cell changed its mind; refresh bubble + callbacks but keep animations.
    public static void Update(ParticipantTile tile, CallSession session, CallParticipant participant, double size, Localization l, bool isLocked = false, bool yieldsDragToWindow = false, Action? onNeedsFullSize = null, ParticipantTileInteraction? interaction = null)
    {
        tile.Bubble.State = State(session, participant, size, isLocked);
        tile.Bubble.Gradient = participant.BubbleGradient;
        // Passing the current face lets Face reuse or dispose it instead of leaking a video face.
        tile.Bubble.Face = Face(session, participant, size, tile.Bubble.Face);
        // The interaction is rebuilt on every update. Setting it leaves the tooltip and shot
        // overlay alone when nothing they use changed.
        tile.Interaction = interaction ?? ParticipantBubbleActions.Interaction(session, participant, size, l, yieldsDragToWindow, onNeedsFullSize);
    }

    // What a BubbleFallback shows; a video bubble's fallback is only rebuilt when any of these changes.
    private sealed record FallbackFacts(string DisplayName, string AvatarKey, string Gradient);
}
