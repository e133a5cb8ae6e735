// Stands in for the Taltenor server: workspaces, members, join requests and rooms (persistent and instant).
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public static readonly TimeSpan InstantRoomLifetime = TimeSpan.FromHours(24);

    private void MapWorkspaces(RouteGroupBuilder api)
    {
        api.MapGet("/workspaces", (HttpContext c) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var mine = State.Workspaces.Values.Where(w => w.Roles.ContainsKey(user.Id)).OrderBy(w => w.CreatedAt).ToList();
                return Json(Page(c, mine, w => Workspace(c, w)));
            }
        });

        api.MapPost("/workspaces", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            var name = Str(body, "name")?.Trim() ?? "";
            var slug = Str(body, "slug")?.Trim() ?? "";
            if (name.Length is 0 or > 80) throw new Refusal(400, "A workspace name has 1 to 80 characters.", "invalidName");
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                bool Taken(string s) => State.Workspaces.Values.Any(w => w.Slug == s);
                if (slug.Length == 0)
                {
                    var stem = Plans.SlugFrom(name);
                    if (stem.Length == 0) stem = "workspace";
                    slug = stem;
                    for (var n = 2; Taken(slug); n++) slug = $"{stem}-{n}";
                }
                else if (!Plans.IsValidSlug(slug)) throw new Refusal(400, "Use lowercase letters, digits and dashes.", "invalidSlug");
                else if (Taken(slug)) throw new Refusal(409, "This address is taken.", "slugTaken");
                var ws = new WorkspaceRecord { Name = name, Slug = slug, Plan = "free", CreatedAt = State.Now };
                ws.Roles[user.Id] = "OWNER";
                State.Workspaces[ws.Id] = ws;
                return Json(Workspace(c, ws));
            }
        });

        api.MapGet("/workspaces/{id}", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ws = MemberWorkspace(id, user, out var role);
                // The viewer's own membership comes first: the client reads members[0].role as its role.
                var members = new JsonArray(ws.Roles.OrderBy(m => m.Key == user.Id ? 0 : 1)
                    .Select(m => (JsonNode)new JsonObject { ["userId"] = m.Key, ["role"] = m.Value }).ToArray());
                return Json(new JsonObject { ["id"] = ws.Id, ["name"] = ws.Name, ["slug"] = ws.Slug, ["plan"] = ws.Plan, ["members"] = members });
            }
        });

        api.MapGet("/workspaces/by-slug/{slug}", (HttpContext c, string slug) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ws = WorkspaceBySlug(slug);
                MemberWorkspace(ws.Id, user, out _);
                return Json(Workspace(c, ws));
            }
        });

        api.MapGet("/workspaces/by-slug/{wSlug}/rooms/by-slug/{rSlug}", (HttpContext c, string wSlug, string rSlug) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ws = WorkspaceBySlug(wSlug);
                MemberWorkspace(ws.Id, user, out _);
                var room = State.Rooms.Values.FirstOrDefault(r => r.WorkspaceId == ws.Id && r.Slug == rSlug && State.IsLive(r))
                    ?? throw new Refusal(404, "Room not found.", "notFound");
                return Json(Room(room));
            }
        });

        api.MapGet("/workspaces/{id}/rooms", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                MemberWorkspace(id, user, out var role);
                var rooms = State.Rooms.Values
                    .Where(r => r.WorkspaceId == id && State.IsLive(r) && (!r.MembersOnly || Plans.Rank(role) > 0))
                    .OrderBy(r => r.CreatedAt).ToList();
                return Json(Page(c, rooms, r => Room(r)));
            }
        });

        api.MapPost("/workspaces/{id}/rooms", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            JsonObject room;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                MemberWorkspace(id, user, out var role);
                if (!Plans.CanManageRooms(role)) throw new Refusal(403, "Only workspace admins can create rooms.", "forbidden");
                var (name, slug) = CheckedNameAndSlug(id, body, null);
                var record = new RoomRecord
                {
                    WorkspaceId = id, Name = name!, Slug = slug!, IsPersistent = true, CreatedById = user.Id, CreatedAt = State.Now,
                };
                State.Rooms[record.Id] = record;
                room = Room(record);
            }
            await Presence.ToWorkspaceAsync(id, "room:created", new JsonObject { ["roomId"] = (string)room["id"]! });
            return Json(room);
        });

        api.MapPost("/workspaces/{id}/instant-rooms", async (HttpContext c, string id) =>
        {
            JsonObject room;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ws = MemberWorkspace(id, user, out _);
                var live = State.Rooms.Values.Count(r => r.WorkspaceId == id && !r.IsPersistent && r.MeetingId is null && State.IsLive(r));
                if (Plans.InstantRoomLimit(ws.Plan) is { } limit && live >= limit)
                    throw new Refusal(403, $"Your plan allows {limit} quick room(s) at a time.", "instantRoomLimit", new JsonObject { ["limit"] = limit });
                var code = Ids.Code(10);
                var record = new RoomRecord
                {
                    WorkspaceId = id, Name = $"{DisplayName(user)}'s quick room", Slug = "i-" + code, IsPersistent = false,
                    InviteCode = code, ExpiresAt = State.Now + InstantRoomLifetime, CreatedById = user.Id, CreatedAt = State.Now,
                };
                State.Rooms[record.Id] = record;
                room = Room(record);
            }
            await Presence.ToWorkspaceAsync(id, "room:created", new JsonObject { ["roomId"] = (string)room["id"]! });
            return Json(room);
        });

        api.MapGet("/workspaces/{id}/members", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var ws = MemberWorkspace(id, Caller(c), out _);
                var members = ws.Roles.Keys.Select(u => State.Users[u]).ToList();
                return Json(Page(c, members, u => new JsonObject { ["userId"] = u.Id, ["role"] = ws.Roles[u.Id], ["user"] = User(c, u) }));
            }
        });

        api.MapGet("/workspaces/{id}/join-requests", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var ws = MemberWorkspace(id, Caller(c), out var role);
                var canAnswer = Plans.CanManageRooms(role);
                var rows = canAnswer
                    ? ws.JoinRequests.Select(r => (JsonNode)Obj(("userId", r.UserId), ("name", State.Users[r.UserId].Name),
                        ("email", State.Users[r.UserId].Email), ("createdAt", Iso(r.At)))).ToArray()
                    : [];
                return Json(new JsonObject { ["canAnswer"] = canAnswer, ["requests"] = new JsonArray(rows) });
            }
        });

        // The web site's side of joining: someone asks to join a workspace, an admin answers.
        api.MapPost("/workspaces/by-slug/{slug}/join-requests", async (HttpContext c, string slug) =>
        {
            string userId, wsId;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ws = WorkspaceBySlug(slug);
                if (ws.Roles.ContainsKey(user.Id)) throw new Refusal(409, "You are already a member.", "alreadyMember");
                if (ws.JoinRequests.All(r => r.UserId != user.Id)) ws.JoinRequests.Add((user.Id, State.Now));
                (userId, wsId) = (user.Id, ws.Id);
            }
            await Presence.ToWorkspaceAsync(wsId, "join-requests:changed", new JsonObject());
            await Presence.ToUserAsync(userId, "join-requests:mine-changed", new JsonObject(), accountScopeOnly: true);
            return Results.NoContent();
        });

        api.MapPost("/workspaces/{id}/join-requests/{userId}", async (HttpContext c, string id, string userId) =>
        {
            var approved = Bool(await BodyAsync(c), "approved") ?? false;
            using (State.Gate.EnterScope())
            {
                var ws = MemberWorkspace(id, Caller(c), out var role);
                if (!Plans.CanManageRooms(role)) throw new Refusal(403, "Only workspace admins can answer.", "forbidden");
                if (ws.JoinRequests.RemoveAll(r => r.UserId == userId) == 0) throw new Refusal(409, "Already answered.", "alreadyDecided");
                if (approved) ws.Roles[userId] = "MEMBER";
            }
            await Presence.ToWorkspaceAsync(id, "join-requests:changed", new JsonObject());
            await Presence.ToUserAsync(userId, "join-requests:mine-changed", new JsonObject(), accountScopeOnly: true);
            return Results.NoContent();
        });

        api.MapGet("/rooms/{id}", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope()) return Json(Room(MemberActor(c, id).Room));
        });

        api.MapPatch("/rooms/{id}", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            JsonObject room;
            string wsId;
            using (State.Gate.EnterScope())
            {
                var actor = MemberActor(c, id);
                var record = actor.Room;
                if (!Plans.CanManageRooms(actor.Role) && !(record.IsPersistent == false && record.CreatedById == actor.User!.Id))
                    throw new Refusal(403, "Only workspace admins can change this room.", "forbidden");
                var (name, slug) = CheckedNameAndSlug(record.WorkspaceId, body, record);
                if (Bool(body, "pinned") is { } pinned) record.PinnedAt = pinned ? record.PinnedAt ?? State.Now : null;
                if (name is not null) record.Name = name;
                if (slug is not null) record.Slug = slug;
                room = Room(record);
                wsId = record.WorkspaceId;
            }
            await Presence.ToWorkspaceAsync(wsId, "room:updated", new JsonObject { ["roomId"] = id });
            return Json(room);
        });

        api.MapDelete("/rooms/{id}", async (HttpContext c, string id) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            var room = actor.Room;
            var own = !room.IsPersistent && room.CreatedById == actor.User!.Id;
            if (!Plans.CanManageRooms(actor.Role) && !own) throw new Refusal(403, "Only workspace admins can delete this room.", "forbidden");
            if (room.IsPersistent && Presence.Occupants(room).Count > 0) throw new Refusal(409, "People are in this room.", "roomInUse");
            using (State.Gate.EnterScope()) State.Rooms.Remove(id);
            await Presence.ToWorkspaceAsync(room.WorkspaceId, "room:deleted", new JsonObject { ["roomId"] = id });
            return Results.NoContent();
        });
    }

    private WorkspaceRecord WorkspaceBySlug(string slug) =>
        State.Workspaces.Values.FirstOrDefault(w => w.Slug == slug) ?? throw new Refusal(404, "Workspace not found.", "notFound");

    /// <summary>The name and slug a body sets (null where it sets none), checked: a room needs a name, a valid slug unique in its workspace.</summary>
    private (string? Name, string? Slug) CheckedNameAndSlug(string workspaceId, JsonObject body, RoomRecord? existing)
    {
        var name = Str(body, "name")?.Trim();
        var slug = Str(body, "slug")?.Trim();
        if (existing is null) { name ??= ""; if (string.IsNullOrEmpty(slug)) slug = Plans.SlugFrom(name); }
        if (name is not null && name.Length is 0 or > 80) throw new Refusal(400, "A room name has 1 to 80 characters.", "invalidName");
        if (slug is not null)
        {
            if (!Plans.IsValidSlug(slug)) throw new Refusal(400, "Use lowercase letters, digits and dashes.", "invalidSlug");
            if (State.Rooms.Values.Any(r => r.WorkspaceId == workspaceId && r.Slug == slug && r != existing && State.IsLive(r)))
                throw new Refusal(409, "Another room already uses this address.", "slugTaken");
        }
        return (name, slug);
    }
}
