// Stands in for LiveKit's SDK and server: what the Taltenor server does to LiveKit. It mints the
// tokens LiveKit.Rtc.Room.ConnectAsync accepts and changes rooms from outside them. The rooms live
// in this process, so only Rooms of the same process meet.
//
// The access token is JWT-shaped and unsigned: base64url(header) "." base64url(claims) "."
//   header: {"alg":"none","typ":"JWT"}
//   claims: {"room":"<room name>","sub":"<identity>","name":"<display name>","metadata":"<string>",
//            "attributes":{"<key>":"<value>",...}}
// "room" and "sub" are required; the others default to "" and none. A signed token of LiveKit's own
// shape (room in "video":{"room":...}, as the Taltenor server stand-in mints) is read the same way;
// its signature is not checked (this stand-in holds no API secret), its "exp" (seconds) is. The URL
// given with the token is not dialled: any non-empty URL reaches these rooms.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiveKit.Rtc;

namespace LiveKit.Server;

public static class LiveKitServer
{
    private static readonly string Header = Base64Url("""{"alg":"none","typ":"JWT"}"""u8.ToArray());

    /// <summary>A token that joins <paramref name="room"/> as <paramref name="identity"/>.</summary>
    public static string MintToken(string room, string identity, string? name = null, string? metadata = null,
        IReadOnlyDictionary<string, string>? attributes = null)
    {
        var claims = new JsonObject
        {
            ["room"] = room,
            ["sub"] = identity,
            ["name"] = name ?? "",
            ["metadata"] = metadata ?? "",
        };
        if (attributes is not null)
            claims["attributes"] = new JsonObject(attributes.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));
        return $"{Header}.{Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()))}.";
    }

    /// <summary>Sets a room's metadata, making the room when nobody has joined it yet.</summary>
    public static void SetRoomMetadata(string room, string metadata)
    {
        using (Room.Gate.EnterScope())
            Room.SetRoomMetadata(Room.Named(room), metadata);
    }

    public static string? RoomMetadata(string room)
    {
        using (Room.Gate.EnterScope())
            return Room.Existing(room)?.Metadata;
    }

    /// <summary>Sets a participant's metadata; false when it is not in the room.</summary>
    public static bool SetParticipantMetadata(string room, string identity, string metadata) =>
        Update(room, identity, session => Room.UpdateParticipant(session, metadata, null));

    /// <summary>Merges <paramref name="attributes"/> into a participant's (an empty value removes the key);
    /// false when it is not in the room.</summary>
    public static bool SetParticipantAttributes(string room, string identity, IReadOnlyDictionary<string, string> attributes) =>
        Update(room, identity, session => Room.UpdateParticipant(session, null, attributes));

    /// <summary>Disconnects a participant (reason: removed); false when it is not in the room.</summary>
    public static bool RemoveParticipant(string room, string identity) => Update(room, identity, Room.Remove);

    /// <summary>LiveKit's participant_joined / participant_left webhooks: the room's name, off the caller's thread.</summary>
    public static event Action<string>? ParticipantsChanged;

    internal static void Webhook(string room) => ThreadPool.QueueUserWorkItem(_ => ParticipantsChanged?.Invoke(room));

    /// <summary>Mutes the track of that source a participant publishes, from the server side: every client, its own
    /// included, sees it muted. False when it is not in the room or publishes no such track.</summary>
    public static bool MutePublishedTrack(string room, string identity, Proto.TrackSource source)
    {
        using (Room.Gate.EnterScope())
        {
            if (Room.Existing(room)?.Find(identity)?.Publications.FirstOrDefault(publication => publication.Local.Source == source) is not { } published)
                return false;
            Room.SetMuted(published.Track, true);
            return true;
        }
    }

    /// <summary>Cuts a participant's connection as a network loss would: no reason the client could act on.</summary>
    public static bool DropConnection(string room, string identity) => Update(room, identity, Room.Drop);

    /// <summary>The SIDs of the screen-share tracks an identity publishes now, in any room.</summary>
    public static IReadOnlyList<string> ScreenShares(string identity)
    {
        using (Room.Gate.EnterScope())
            return Room.ScreenShares(identity);
    }

    /// <summary>The identities connected to a room now.</summary>
    public static IReadOnlyList<string> Participants(string room)
    {
        using (Room.Gate.EnterScope())
            return Room.Existing(room)?.Sessions.Select(session => session.Local.Identity).ToList() ?? [];
    }

    /// <summary>Sends a reliable data packet from the server (no participant) to everyone in the room, or to
    /// the identities named.</summary>
    public static void SendData(string room, byte[] data, string? topic = null, IReadOnlyCollection<string>? destinationIdentities = null)
    {
        using (Room.Gate.EnterScope())
            if (Room.Existing(room) is { } existing)
                Room.Deliver(existing, null, data, topic, destinationIdentities, Proto.DataPacketKind.KindReliable);
    }

    private static bool Update(string room, string identity, Action<Room.Session> update)
    {
        using (Room.Gate.EnterScope())
        {
            if (Room.Existing(room)?.Find(identity) is not { } session)
                return false;
            update(session);
            return true;
        }
    }

    /// <summary>The grant a token carries, or null when it is not one of <see cref="MintToken"/>'s.</summary>
    internal static Room.Grant? Read(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            var claims = JsonNode.Parse(Convert.FromBase64String(Base64(parts[1]))) as JsonObject;
            var room = (claims?["room"] ?? claims?["video"]?["room"])?.GetValue<string>();
            var identity = claims?["sub"]?.GetValue<string>();
            var expires = claims?["exp"]?.GetValue<long>();
            if (string.IsNullOrEmpty(room) || string.IsNullOrEmpty(identity)
                || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            var attributes = (claims!["attributes"] as JsonObject)?
                .ToDictionary(pair => pair.Key, pair => pair.Value?.GetValue<string>() ?? "") ?? new Dictionary<string, string>();
            return new Room.Grant(room, identity, claims["name"]?.GetValue<string>() ?? "",
                claims["metadata"]?.GetValue<string>() ?? "", attributes);
        }
        catch (Exception failure) when (failure is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Base64(string base64Url)
    {
        var text = base64Url.Replace('-', '+').Replace('_', '/');
        return text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
    }
}
