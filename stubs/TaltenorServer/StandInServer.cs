// Stands in for the Taltenor server: the host on 127.0.0.1, its token checks and who is calling.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer : IAsyncDisposable
{
    public const string ApiPath = "/api/v1";

    public ServerState State { get; }
    public Jwt Tokens { get; } = new(RandomNumberGenerator.GetBytes(32));
    public PresenceHub Presence { get; }
    public LiveKitLink LiveKit { get; }
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public Uri BaseUrl { get; private set; } = null!;
    public Uri ApiBaseUrl => new(BaseUrl, ApiPath);
    private WebApplication? _app;

    private StandInServer(ServerState state, LiveKitLink liveKit)
    {
        State = state;
        LiveKit = liveKit;
        Presence = new PresenceHub(this);
    }

    /// <summary>Starts on 127.0.0.1 at the port given (0 picks a free one); the seed defaults to seed.json beside the program.</summary>
    public static async Task<StandInServer> StartAsync(int port, string? seedPath = null, LiveKitLink? liveKit = null)
    {
        var state = ServerState.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var server = new StandInServer(state, liveKit ?? new LiveKitLink());
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(async (c, next) =>
        {
            try { await next(c); }
            catch (Refusal refusal) when (!c.Response.HasStarted)
            {
                c.Response.StatusCode = refusal.Status;
                c.Response.ContentType = "application/json";
                await c.Response.WriteAsync(refusal.Body().ToJsonString());
            }
        });
        server.Map(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = new Uri(address.Replace("[::1]", "127.0.0.1").TrimEnd('/') + "/");
        server._app = app;
        server.LiveKit.ParticipantsChanged += server.LiveKitParticipantsChanged;
        return server;
    }

    public static StandInServer Start(int port, string? seedPath = null) => StartAsync(port, seedPath).GetAwaiter().GetResult();

    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        LiveKit.ParticipantsChanged -= LiveKitParticipantsChanged;
        await Presence.CloseAllAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    private void Map(WebApplication app)
    {
        var api = app.MapGroup(ApiPath);
        MapAccount(api);
        MapWorkspaces(api);
        MapCalls(api);
        MapChat(api);
        MapFiles(api);
        MapMeetings(api);
        MapSettings(api);
        api.Map("/ws/presence", Presence.AcceptAsync);
        app.MapGet("/media/{**key}", (string key) =>
        {
            using (State.Gate.EnterScope())
                return State.Media.TryGetValue(key, out var bytes)
                    ? Results.Bytes(bytes, MimeFor(key)) : Results.NotFound();
        });
        MapFileLinks(app);
        MapOAuthConsent(app);
        // The idle-music tracks of the web site, made here: track n is n x 300 silent MP3 frames.
        app.MapGet("/sounds/idle-music-{n:int:range(1,4)}.mp3", (int n) => Results.Bytes(SilentMp3(n * 300), "audio/mpeg"));
    }

    /// <summary>MPEG-1 Layer III frames (128 kbit/s, 44.1 kHz, 417 bytes each) with empty audio data.</summary>
    private static byte[] SilentMp3(int frames)
    {
        var bytes = new byte[frames * 417];
        for (var i = 0; i < bytes.Length; i += 417) (bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]) = (0xFF, 0xFB, 0x90, 0x64);
        return bytes;
    }

    /// <summary>A LiveKit webhook: the room's occupancy is pushed again, as after a presence enter or leave.</summary>
    private void LiveKitParticipantsChanged(string roomName)
    {
        string? workspaceId;
        using (State.Gate.EnterScope())
            workspaceId = State.Rooms.TryGetValue(roomName, out var room) ? room.WorkspaceId : null;
        if (workspaceId is not null) _ = Presence.RoomChangedAsync(workspaceId, roomName);
    }

    private static string MimeFor(string key) => Path.GetExtension(key).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif",
        _ => "application/octet-stream",
    };

    // ── Tokens ────────────────────────────────────────────────────────────────

    public (string Access, string Refresh) MintPair(UserRecord user, string? family = null)
    {
        family ??= Ids.New();
        var now = State.Now;
        var access = Tokens.Sign(new JsonObject
        {
            ["sub"] = user.Id, ["email"] = user.Email, ["tv"] = user.TokenVersion, ["sid"] = family, ["kind"] = "access",
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = (now + (user.AccessTokenLifetime ?? AccessTokenLifetime)).ToUnixTimeSeconds(),
        });
        var refresh = Ids.Opaque();
        State.RefreshTokens[refresh] = new RefreshRecord { UserId = user.Id, Family = family };
        return (access, refresh);
    }

    /// <summary>The user an access token opens, or null.</summary>
    public UserRecord? UserForAccessToken(string? token)
    {
        if (Tokens.Verify(token, State.Now) is not { } claims || (string?)claims["kind"] != "access") return null;
        if (!State.Users.TryGetValue((string?)claims["sub"] ?? "", out var user)) return null;
        if ((int?)claims["tv"] != user.TokenVersion || State.RevokedFamilies.Contains((string?)claims["sid"] ?? "")) return null;
        return user;
    }

    private static string? Bearer(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : null;
    }

    /// <summary>The signed-in caller; a missing, expired or revoked token is a 401.</summary>
    public UserRecord Caller(HttpContext c) =>
        UserForAccessToken(Bearer(c)) ?? throw new Refusal(401, "Your session has expired. Sign in again.", "unauthorized");

    public WorkspaceRecord MemberWorkspace(string workspaceId, UserRecord user, out string role)
    {
        if (!State.Workspaces.TryGetValue(workspaceId, out var ws)) throw new Refusal(404, "Workspace not found.", "notFound");
        role = State.RoleOf(ws.Id, user.Id) ?? throw new Refusal(403, "You are not a member of this workspace.", "forbidden");
        return ws;
    }

    public RoomRecord LiveRoom(string roomId) =>
        State.Rooms.TryGetValue(roomId, out var room) && State.IsLive(room) ? room : throw new Refusal(404, "Room not found.", "notFound");

    /// <summary>Who acts in a room: a member by access token, or anyone by the call's chat token.</summary>
    public sealed record Actor(string Identity, string Name, UserRecord? User, string? Role, RoomRecord Room, WorkspaceRecord Workspace)
    {
        public bool IsGuest => Role is null;
    }

    public Actor MemberActor(HttpContext c, string roomId)
    {
        var user = Caller(c);
        var room = LiveRoom(roomId);
        var ws = MemberWorkspace(room.WorkspaceId, user, out var role);
        return new Actor(user.Id, DisplayName(user), user, role, room, ws);
    }

    public Actor CodeActor(HttpContext c, string code)
    {
        var room = State.RoomByCode(code) ?? throw new Refusal(404, "This meeting link has expired.", "notFound");
        var ws = State.Workspaces[room.WorkspaceId];
        var token = Bearer(c);
        if (UserForAccessToken(token) is { } user && State.RoleOf(ws.Id, user.Id) is { } role)
            return new Actor(user.Id, DisplayName(user), user, role, room, ws);
        if (Tokens.Verify(token, State.Now) is { } claims && (string?)claims["kind"] == "chat" && (string?)claims["room"] == room.Id)
        {
            var member = State.Users.GetValueOrDefault((string?)claims["uid"] ?? "");
            return new Actor((string)claims["sub"]!, (string?)claims["name"] ?? "Guest", member, State.RoleOf(ws.Id, member?.Id), room, ws);
        }
        throw new Refusal(401, "Join the meeting again.", "unauthorized");
    }

    public static string DisplayName(UserRecord u) =>
        string.IsNullOrWhiteSpace(u.Name) ? u.Email.Split('@')[0] : u.Name!;
}
