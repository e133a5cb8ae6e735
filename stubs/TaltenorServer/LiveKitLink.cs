// Stands in for the Taltenor server: its side of LiveKit (join tokens, room metadata, participant attributes,
// server data messages). Every write the real server makes into LiveKit goes through this one class.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Taltenor.StandIn.Server;

public class LiveKitLink(string url = "ws://127.0.0.1:7880", string apiKey = "taltenor-standin", byte[]? apiSecret = null)
{
    private readonly Jwt _signer = new(apiSecret ?? RandomNumberGenerator.GetBytes(32));
    private readonly ConcurrentDictionary<string, string> _metadata = new();
    private readonly ConcurrentDictionary<(string Room, string Identity), ConcurrentDictionary<string, string>> _attributes = new();
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> _participants = new();

    public string Url { get; } = url;

    /// <summary>A LiveKit access token: the API key as issuer, the identity as subject, a join grant for the room.</summary>
    public virtual string Token(string roomName, string identity, string name, string? participantMetadata, TimeSpan lifetime)
    {
        var now = DateTimeOffset.UtcNow;
        return _signer.Sign(Wire.Obj(
            ("iss", apiKey), ("sub", identity), ("name", name), ("metadata", participantMetadata),
            ("nbf", now.ToUnixTimeSeconds()), ("exp", (now + lifetime).ToUnixTimeSeconds()),
            ("video", new JsonObject
            {
                ["room"] = roomName, ["roomJoin"] = true, ["canPublish"] = true, ["canSubscribe"] = true, ["canPublishData"] = true,
            })));
    }

    public virtual void SetRoomMetadata(string roomName, string metadata) => _metadata[roomName] = metadata;

    public virtual string? RoomMetadata(string roomName) => _metadata.GetValueOrDefault(roomName);

    public virtual void SetParticipantAttribute(string roomName, string identity, string key, string? value)
    {
        var attributes = _attributes.GetOrAdd((roomName, identity), _ => new());
        if (value is null) attributes.TryRemove(key, out _);
        else attributes[key] = value;
    }

    public virtual string? ParticipantAttribute(string roomName, string identity, string key) =>
        _attributes.TryGetValue((roomName, identity), out var a) ? a.GetValueOrDefault(key) : null;

    /// <summary>Data the server publishes to the room, from no participant.</summary>
    public virtual void SendData(string roomName, string topic, byte[] payload) =>
        Sent.Enqueue((roomName, topic, Encoding.UTF8.GetString(payload)));

    public ConcurrentQueue<(string Room, string Topic, string Payload)> Sent { get; } = new();

    /// <summary>Who is connected to the room (the LiveKit side's view; empty without a LiveKit server).</summary>
    public virtual IReadOnlyCollection<string> Participants(string roomName) =>
        _participants.TryGetValue(roomName, out var p) ? p.Keys.ToArray() : [];

    public virtual void RemoveParticipant(string roomName, string identity)
    {
        if (_participants.TryGetValue(roomName, out var p)) p.TryRemove(identity, out _);
    }
}
