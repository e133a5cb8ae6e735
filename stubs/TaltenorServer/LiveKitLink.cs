// Stands in for the Taltenor server: its side of LiveKit (join tokens, room metadata, participant attributes,
// server data messages). Every write the real server makes into LiveKit goes through this one class, which hands
// it to the LiveKit stand-in (stubs/LiveKit); its rooms live in this process.
using LiveKit.Server;

namespace Taltenor.StandIn.Server;

public class LiveKitLink
{
    /// <summary>The LiveKit URL a grant carries: the stand-in's rooms answer any URL, this one names this host.</summary>
    public virtual string Url(HttpContext c) => $"ws://{c.Request.Host}/livekit";

    public virtual string Token(string roomName, string identity, string name, string? participantMetadata,
        IReadOnlyDictionary<string, string> attributes) =>
        LiveKitServer.MintToken(roomName, identity, name, participantMetadata, attributes);

    public virtual void SetRoomMetadata(string roomName, string metadata) => LiveKitServer.SetRoomMetadata(roomName, metadata);

    public virtual string? RoomMetadata(string roomName) => LiveKitServer.RoomMetadata(roomName);

    /// <summary>Sets or (with null) clears one attribute of a participant in the room.</summary>
    public virtual void SetParticipantAttribute(string roomName, string identity, string key, string? value) =>
        LiveKitServer.SetParticipantAttributes(roomName, identity, new Dictionary<string, string> { [key] = value ?? "" });

    /// <summary>Turns a participant's microphone off for the room, as LiveKit's MutePublishedTrack does.</summary>
    public virtual void MuteMicrophone(string roomName, string identity) =>
        LiveKitServer.MutePublishedTrack(roomName, identity, LiveKit.Proto.TrackSource.SourceMicrophone);

    /// <summary>Data the server publishes to the room, from no participant.</summary>
    public virtual void SendData(string roomName, string topic, byte[] payload) => LiveKitServer.SendData(roomName, payload, topic);

    /// <summary>LiveKit's webhooks: someone joined or left the room of that name.</summary>
    public virtual event Action<string>? ParticipantsChanged
    {
        add => LiveKitServer.ParticipantsChanged += value;
        remove => LiveKitServer.ParticipantsChanged -= value;
    }

    /// <summary>Who is connected to the LiveKit room now.</summary>
    public virtual IReadOnlyCollection<string> Participants(string roomName) => LiveKitServer.Participants(roomName);

    /// <summary>The screen shares (track SIDs) an identity publishes now.</summary>
    public virtual IReadOnlyList<string> ScreenShares(string identity) => LiveKitServer.ScreenShares(identity);

    public virtual void RemoveParticipant(string roomName, string identity) => LiveKitServer.RemoveParticipant(roomName, identity);
}
