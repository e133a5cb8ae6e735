namespace Taltenor.Core.CallKitCore.LiveKit;

// Observer of a room's events.
//
// Every method defaults to a no-op, so an implementer overrides only what it observes.
public interface IRoomDelegate
{
    /// <summary>
    /// A default body is reachable only through the interface. An implementer that skips a member
    /// has no such method of its own, so the room must call through IRoomDelegate.
    /// </summary>
    public void DidUpdateConnectionState(ConnectionState connectionState) { }
    public void DidDisconnect(LiveKitDisconnect? error) { }

    // A data message sent by a remote participant, together with its topic.
    public void DidReceiveData(IRemoteParticipant participant, byte[] data, string topic) { }

    public void DidUpdateMetadata(string metadata) { }
    public void ParticipantDidUpdateMetadata(IParticipant participant) { }
    public void ParticipantDidUpdateAttributes(IParticipant participant) { }

    public void ParticipantDidConnect(IRemoteParticipant participant) { }
    public void ParticipantDidDisconnect(IRemoteParticipant participant) { }
    public void ParticipantDidUpdateState(IParticipant participant, ParticipantState state) { }

    public void DidUpdateSpeakingParticipants(IReadOnlyList<IParticipant> speakers) { }

    // LiveKit's estimate of a participant's connection quality.
    public void ParticipantDidUpdateConnectionQuality(IParticipant participant, ConnectionQuality quality) { }

    public void ParticipantDidPublishTrack(IParticipant participant, ITrackPublication publication) { }
    public void ParticipantDidUnpublishTrack(IParticipant participant, ITrackPublication publication) { }
    /// <summary>
    /// Subscription is reported only for remote participants, with a remote publication.
    /// </summary>
    public void ParticipantDidSubscribeTrack(IRemoteParticipant participant, IRemoteTrackPublication publication) { }
    public void ParticipantDidUpdateIsMuted(IParticipant participant, ITrackPublication publication, bool isMuted) { }
}
