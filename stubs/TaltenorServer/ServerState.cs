// Stands in for the Taltenor server: its whole state, held in memory and seeded from seed.json at start.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltenor.StandIn.Server;

public sealed class UserRecord
{
    public string Id = Ids.New();
    public string Email = "";
    public string Password = "";
    public string? Name;
    public string? AvatarKey;
    public DateTimeOffset? VerifiedAt;
    public DateTimeOffset CreatedAt;
    public int TokenVersion = 1;
    /// <summary>How long this user's access tokens live, where the seed sets it; else the server's default.</summary>
    public TimeSpan? AccessTokenLifetime;
    public JsonObject Preferences = Plans.DefaultPreferences();
    public HashSet<string> Connected = [];
    public string? NotionTarget;
    public readonly List<DateTimeOffset> FailedLogins = [];
}

public sealed class WorkspaceRecord
{
    public string Id = Ids.New();
    public string Name = "";
    public string Slug = "";
    public string Plan = "free";
    public string? HomeImageKey;
    public DateTimeOffset CreatedAt;
    public readonly Dictionary<string, string> Roles = [];            // userId -> MEMBER|ADMIN|OWNER, in join order
    public readonly List<(string UserId, DateTimeOffset At)> JoinRequests = [];
    public readonly List<(DateTimeOffset From, DateTimeOffset To)> Recorded = [];
    public readonly Dictionary<string, DateTimeOffset> LastReport = [];
}

public sealed class RoomRecord
{
    public string Id = Ids.New();
    public string WorkspaceId = "";
    public string Name = "";
    public string Slug = "";
    public bool IsPersistent = true;
    public string? InviteCode;
    public DateTimeOffset? ExpiresAt;
    public DateTimeOffset? PinnedAt;
    public string? CreatedById;
    public DateTimeOffset CreatedAt;
    public string? MeetingId;
    public DateTimeOffset? MeetingStartsAt;
    public bool MembersOnly;
    /// <summary>What the server keeps in the LiveKit room's metadata (lock, recording, events, roster).</summary>
    public JsonObject Meta = new();
    public readonly HashSet<string> Admitted = [];
    public readonly Dictionary<string, string?> Knocks = [];
    public readonly Dictionary<string, Dictionary<string, int>> Votes = []; // pollId -> identity -> answer
    public readonly Dictionary<string, string> Consent = [];
    public readonly HashSet<string> MutedForAll = [];
    public readonly List<MessageRecord> Messages = [];
    public bool Locked => Meta["locked"]?.GetValue<bool>() == true;
}

public sealed class MessageRecord
{
    public string Id = Ids.New();
    public string RoomId = "";
    public string? UserId;
    public string AuthorIdentity = "";
    public string? GuestName;
    public string Body = "";
    public DateTimeOffset CreatedAt;
    public List<string> FileIds = [];
    public string? MeetingId;
    public string? LinkLayout;
    public List<JsonObject> Previews = [];
}

public sealed class FileRecord
{
    public string Id = Ids.New();
    public string WorkspaceId = "";
    public string RoomId = "";
    public string Name = "";
    public string MimeType = "";
    public byte[] Bytes = [];
    public bool Committed;
    public string? Source;
    public string? ForIdentity;
    public DateTimeOffset CreatedAt;
}

public sealed class MeetingRecord
{
    public string Id = Ids.New();
    public string WorkspaceId = "";
    public string RoomId = "";
    public string Name = "";
    public DateTimeOffset StartsAt;
    public int DurationMinutes = 30;
    public string TimeZone = "UTC";
    public bool MembersOnly;
    public string OrganizerId = "";
    public List<string> Invitees = [];
    public bool Cancelled;
}

public sealed class RefreshRecord
{
    public required string UserId;
    public required string Family;
    public bool Used;
}

public static class Ids
{
    public static string New() => Guid.NewGuid().ToString();

    public static string Code(int length)
    {
        const string alphabet = "abcdefghjkmnpqrstuvwxyz23456789";
        return new string(RandomNumberGenerator.GetItems<char>(alphabet, length));
    }

    public static string Opaque() => Jwt.Base64Url(RandomNumberGenerator.GetBytes(32));
}

public sealed class ServerState
{
    public readonly Lock Gate = new();
    public readonly Dictionary<string, UserRecord> Users = [];
    public readonly Dictionary<string, WorkspaceRecord> Workspaces = [];
    public readonly Dictionary<string, RoomRecord> Rooms = [];
    public readonly Dictionary<string, FileRecord> Files = [];
    public readonly Dictionary<string, MeetingRecord> Meetings = [];
    public readonly Dictionary<string, RefreshRecord> RefreshTokens = [];
    public readonly HashSet<string> RevokedFamilies = [];
    public readonly Dictionary<string, (string UserId, DateTimeOffset Expires)> HandoffTickets = [];
    public readonly Dictionary<string, (string UserId, int Stars)> Ratings = [];
    public readonly Dictionary<string, byte[]> Media = [];
    public readonly HashSet<string> Integrations = [];
    public readonly List<string> NotionPages = [];
    public readonly List<(string UserId, DateTimeOffset At)> MeetingCreations = [];
    public TimeProvider Time = TimeProvider.System;
    public DateTimeOffset Now => Time.GetUtcNow();

    /// <summary>Reads users (with passwords), workspaces, members, rooms and join requests from the seed file.</summary>
    public static ServerState Load(string seedPath)
    {
        var state = new ServerState();
        var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
        var now = state.Now;
        var byEmail = new Dictionary<string, UserRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var u in seed["users"]!.AsArray())
        {
            var user = new UserRecord
            {
                Email = (string)u!["email"]!, Password = (string)u["password"]!, Name = (string?)u["name"],
                VerifiedAt = (bool?)u["verified"] == false ? null : now, CreatedAt = now,
                AccessTokenLifetime = (int?)u["accessTokenSeconds"] is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
            };
            state.Users[user.Id] = user;
            byEmail[user.Email] = user;
        }
        var mediaDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(seedPath))!, "media");
        foreach (var w in seed["workspaces"]!.AsArray())
        {
            var ws = new WorkspaceRecord
            {
                Name = (string)w!["name"]!, Slug = (string)w["slug"]!, Plan = (string?)w["plan"] ?? "free", CreatedAt = now,
            };
            if ((string?)w["homeImage"] is { } image)
            {
                // A picture beside the seed, else a plain one drawn at start.
                ws.HomeImageKey = image;
                var file = Path.Combine(mediaDir, image);
                state.Media[image] = File.Exists(file) ? File.ReadAllBytes(file) : StandInServer.Png(64, 36);
            }
            foreach (var (email, role) in w["members"]!.AsObject())
                ws.Roles[byEmail[email].Id] = (string)role!;
            foreach (var email in w["joinRequests"]?.AsArray() ?? [])
                ws.JoinRequests.Add((byEmail[(string)email!].Id, now));
            state.Workspaces[ws.Id] = ws;
            var order = 0;
            foreach (var r in w["rooms"]?.AsArray() ?? [])
            {
                var room = new RoomRecord
                {
                    WorkspaceId = ws.Id, Name = (string)r!["name"]!, Slug = (string)r["slug"]!,
                    CreatedById = ws.Roles.Keys.First(), CreatedAt = now.AddMinutes(order++),
                };
                state.Rooms[room.Id] = room;
            }
        }
        foreach (var name in seed["integrations"]?.AsArray() ?? []) state.Integrations.Add((string)name!);
        foreach (var page in seed["notionPages"]?.AsArray() ?? []) state.NotionPages.Add((string)page!);
        return state;
    }

    public UserRecord? UserByEmail(string email) =>
        Users.Values.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public string? RoleOf(string workspaceId, string? userId) =>
        userId is not null && Workspaces.TryGetValue(workspaceId, out var ws) && ws.Roles.TryGetValue(userId, out var role) ? role : null;

    public bool IsLive(RoomRecord room) => room.ExpiresAt is not { } end || end > Now;

    public RoomRecord? RoomByCode(string code) =>
        Rooms.Values.FirstOrDefault(r => r.InviteCode == code && IsLive(r));
}
