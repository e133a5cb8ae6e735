/*
 * Extension methods over a participant's published tracks: each takes the first publication whose
 * source is microphone (among audio) or camera (among video) and reads a flag or a track from it.
 */
using System.Linq;

namespace Taltenor.Core.CallKitCore.LiveKit;

// Track accessors. A microphone or camera counts as enabled only when its publication
// exists and is not muted.
public static class ParticipantReading
{
    public static bool IsMicrophoneEnabled(this IParticipant participant)
    {
        var publication = participant.AudioTracks
            .FirstOrDefault(publication => publication.Source == TrackSource.Microphone);
        return publication != null && !publication.IsMuted;
    }

    public static bool IsCameraEnabled(this IParticipant participant)
    {
        var publication = participant.VideoTracks
            .FirstOrDefault(publication => publication.Source == TrackSource.Camera);
        return publication != null && !publication.IsMuted;
    }

    public static IVideoTrack? FirstCameraVideoTrack(this IParticipant participant)
    {
        var publication = participant.VideoTracks
            .FirstOrDefault(publication => publication.Source == TrackSource.Camera);
        // Null when there is no camera publication, when it has no track, or when its track is not
        // an IVideoTrack.
        return publication?.Track as IVideoTrack;
    }
}
