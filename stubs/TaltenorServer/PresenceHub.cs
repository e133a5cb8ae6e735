// Stands in for the Taltenor server: the presence WebSocket (auth, acknowledgement, snapshot, pings, pushed events).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltenor.StandIn.Server;

public sealed class PresenceHub(StandInServer server)
{
    private sealed class Connection(WebSocket socket, UserRecord user, string? workspaceId)
    {
        public readonly WebSocket Socket = socket;
        public readonly UserRecord User = user;
        public readonly string? WorkspaceId = workspaceId;
        public readonly SemaphoreSlim SendGate = new(1, 1);
        public string? RoomId;
    }

    private readonly List<Connection> _connections = [];
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _pushGate = new(1, 1);
    public static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(10);

    public async Task AcceptAsync(HttpContext c)
    {
        if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
        using var socket = await c.WebSockets.AcceptWebSocketAsync();
        using var authWait = new CancellationTokenSource(AuthTimeout);
        Frame? auth;
        try { auth = await ReceiveAsync(socket, authWait.Token); }
        catch (OperationCanceledException) { auth = null; }
        if (auth is not { Event: "auth" } first) { await CloseAsync(socket, 4000, "auth expected"); return; }

        Connection connection;
        using (server.State.Gate.EnterScope())
        {
            var user = server.UserForAccessToken(first.Data["accessToken"]);
            var workspaceId = first.Data.GetValueOrDefault("workspaceId");
            if (user is null) connection = null!;
            else if (first.Data.GetValueOrDefault("scope") == "account") connection = new Connection(socket, user, null);
            else if (workspaceId is null || server.State.RoleOf(workspaceId, user.Id) is null) connection = new Connection(socket, user, "");
            else connection = new Connection(socket, user, workspaceId);
        }
        if (connection is null) { await CloseAsync(socket, 4001, "token rejected"); return; }
        if (connection.WorkspaceId == "") { await CloseAsync(socket, 4003, "no access"); return; }

        using (_gate.EnterScope()) _connections.Add(connection);
        try
        {
            if (connection.WorkspaceId is { } ws) await SendAsync(connection, "presence", Snapshot(ws));
            else await SendAsync(connection, "account:ready", new JsonObject());
            while (await ReceiveAsync(socket, c.RequestAborted) is { } frame)
                await HandleAsync(connection, frame);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            using (_gate.EnterScope()) _connections.Remove(connection);
            if (connection is { WorkspaceId: { } ws, RoomId: { } room }) await RoomChangedAsync(ws, room);
        }
    }

    private async Task HandleAsync(Connection connection, Frame frame)
    {
        var roomId = frame.Data.GetValueOrDefault("roomId");
        switch (frame.Event)
        {
            case "ping":
                await SendAsync(connection, "pong", new JsonObject());
                return;
            case "enter" when connection.WorkspaceId is { } ws && roomId is not null && RoomIn(ws, roomId):
                var left = connection.RoomId;
                connection.RoomId = roomId;
                if (left is not null && left != roomId) await RoomChangedAsync(ws, left);
                await RoomChangedAsync(ws, roomId);
                return;
            case "leave" when connection.WorkspaceId is { } ws && roomId is not null && connection.RoomId == roomId:
                connection.RoomId = null;
                await RoomChangedAsync(ws, roomId);
                return;
            case "chat:typing" when connection.WorkspaceId is { } ws && roomId is not null && RoomIn(ws, roomId):
                await ToWorkspaceAsync(ws, "chat:typing", new JsonObject
                {
                    ["roomId"] = roomId, ["userId"] = connection.User.Id, ["name"] = StandInServer.DisplayName(connection.User),
                });
                return;
        }
    }

    private bool RoomIn(string workspaceId, string roomId)
    {
        using (server.State.Gate.EnterScope())
            return server.State.Rooms.TryGetValue(roomId, out var room) && room.WorkspaceId == workspaceId;
    }

    /// <summary>Identities in each room of the workspace: the presence sockets' rooms and LiveKit's participants.</summary>
    public Dictionary<string, HashSet<string>> Occupancy(string workspaceId)
    {
        var rooms = new Dictionary<string, HashSet<string>>();
        using (_gate.EnterScope())
            foreach (var c in _connections)
                if (c.WorkspaceId == workspaceId && c.RoomId is { } r)
                    (rooms.TryGetValue(r, out var set) ? set : rooms[r] = []).Add(c.User.Id);
        List<string> ids;
        using (server.State.Gate.EnterScope())
            ids = server.State.Rooms.Values.Where(r => r.WorkspaceId == workspaceId).Select(r => r.Id).ToList();
        foreach (var id in ids)
            foreach (var identity in server.LiveKit.Participants(id))
                (rooms.TryGetValue(id, out var set) ? set : rooms[id] = []).Add(identity);
        return rooms;
    }

    public HashSet<string> Occupants(RoomRecord room) => Occupancy(room.WorkspaceId).GetValueOrDefault(room.Id) ?? [];

    private JsonObject Snapshot(string workspaceId)
    {
        var rooms = new JsonObject();
        var people = new JsonObject();
        foreach (var (roomId, identities) in Occupancy(workspaceId))
        {
            rooms[roomId] = new JsonArray(identities.Order().Select(i => (JsonNode)i).ToArray());
            using (server.State.Gate.EnterScope())
                foreach (var identity in identities)
                    if (server.State.Users.TryGetValue(identity, out var u))
                        people[identity] = Wire.Obj(("name", StandInServer.DisplayName(u)), ("avatarKey", u.AvatarKey is null ? null : "/media/" + u.AvatarKey));
        }
        return new JsonObject { ["rooms"] = rooms, ["people"] = people };
    }

    /// <summary>Someone removed from a call is out of the room's presence too.</summary>
    public async Task RemovedAsync(RoomRecord room, string userId)
    {
        using (_gate.EnterScope())
            foreach (var c in _connections.Where(c => c.User.Id == userId && c.RoomId == room.Id)) c.RoomId = null;
        await RoomChangedAsync(room.WorkspaceId, room.Id);
    }

    /// <summary>Re-sends the occupancy snapshot after someone entered or left a room.</summary>
    public async Task RoomChangedAsync(string workspaceId, string roomId)
    {
        // One push at a time, so an older snapshot is never sent after a newer one.
        await _pushGate.WaitAsync();
        try { await ToWorkspaceAsync(workspaceId, "presence", Snapshot(workspaceId)); }
        finally { _pushGate.Release(); }
        server.RosterChanged(roomId);
    }

    public Task ToWorkspaceAsync(string workspaceId, string name, JsonNode data) =>
        BroadcastAsync(c => c.WorkspaceId == workspaceId, name, data);

    public Task ToUserAsync(string userId, string name, JsonNode data, bool accountScopeOnly = false) =>
        BroadcastAsync(c => c.User.Id == userId && (!accountScopeOnly || c.WorkspaceId is null), name, data);

    private async Task BroadcastAsync(Func<Connection, bool> which, string name, JsonNode data)
    {
        List<Connection> targets;
        using (_gate.EnterScope()) targets = _connections.Where(which).ToList();
        foreach (var target in targets)
        {
            try { await SendAsync(target, name, data.DeepClone()); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }
    }

    /// <summary>Closes every socket as a draining server does (1012), so clients reconnect elsewhere.</summary>
    public async Task CloseAllAsync()
    {
        List<Connection> all;
        using (_gate.EnterScope()) all = [.. _connections];
        foreach (var c in all)
        {
            try { await CloseAsync(c.Socket, 1012, "draining"); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }
    }

    private static async Task SendAsync(Connection c, string name, JsonNode data)
    {
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["event"] = name, ["data"] = data }.ToJsonString());
        await c.SendGate.WaitAsync();
        try
        {
            if (c.Socket.State == WebSocketState.Open)
                await c.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { c.SendGate.Release(); }
    }

    private static async Task CloseAsync(WebSocket socket, int code, string reason)
    {
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
    }

    private sealed record Frame(string Event, Dictionary<string, string> Data);

    /// <summary>The next frame <c>{"event","data":{string:string}}</c>; null once the socket closes. Unreadable frames read as empty.</summary>
    private static async Task<Frame?> ReceiveAsync(WebSocket socket, CancellationToken cancel)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, cancel);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }
        try
        {
            var root = JsonNode.Parse(message.ToArray())?.AsObject();
            var data = new Dictionary<string, string>();
            if (root?["data"] is JsonObject d)
                foreach (var (k, v) in d)
                    if (v is JsonValue value && value.TryGetValue<string>(out var s)) data[k] = s;
            return new Frame((string?)root?["event"] ?? "", data);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return new Frame("", []); }
    }
}
