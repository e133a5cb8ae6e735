using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    /// <summary>
    /// One person of the room as the call shows them: what LiveKit reports, their metadata, and
    /// what this member set for them here (volume, hidden video).
    /// </summary>
    private CallParticipant Participant(IParticipant participant, ParticipantMetadata? metadata, bool isLocal)
    {
        // The identity stands in wherever a name is blank, and the gradient falls back to one
        // derived from the identity when the metadata has none.
        var identity = participant.Identity;
        var gradient = BubbleGradient.Resolve(metadata?.BubbleGradient, identity);
        // Only the local participant's captured avatar key is used, and it outranks the metadata
        // URL. Remote participants use the metadata alone, and a missing avatar becomes an empty
        // string rather than null.
        var avatar = (isLocal ? LocalAvatarKey : null) ?? metadata?.AvatarUrl ?? "";
        // A gradient not in the token list makes IndexOf return -1, which Math.Max turns into
        // index 0, so such a participant draws with the first gradient's hue.
        return new CallParticipant(
            identity,
            string.IsNullOrWhiteSpace(participant.Name) ? identity : participant.Name,
            isLocal,
            participant.IsSpeaking,
            participant.IsMicrophoneEnabled(),
            participant.IsCameraEnabled(),
            Quality(participant.ConnectionQuality),
            Volume(identity),
            // Everyone derives the same hue from the same gradient, so a drawing's colour names its author alike for all.
            OKLCH.Hue(Math.Max(0, Tokens.BubbleGradients.All.ToList().IndexOf(gradient))),
            participant.FirstCameraVideoTrack(),
            metadata?.Creator ?? false,
            _locallyHiddenVideo.Contains(identity),
            avatar,
            gradient,
            MutedForAll.IsMarked(participant.Attributes));
    }
}
