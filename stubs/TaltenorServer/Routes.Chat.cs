// Stands in for the Taltenor server: the call chat (messages, Figma links, meeting cards, screenshots, galleries).
using System.Text;
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public const int MaxMessageLength = 4000;
    public static readonly TimeSpan PreviewRefreshGap = TimeSpan.FromSeconds(60);

    private void MapChat(RouteGroupBuilder api)
    {
        foreach (var (prefix, actorFor) in RoomScopes())
        {
            api.MapGet(prefix + "/messages", (HttpContext c, string key) =>
            {
                using (State.Gate.EnterScope())
                {
                    var room = actorFor(c, key).Room;
                    var limit = int.TryParse(c.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 200) : 50;
                    return Json(new JsonArray(room.Messages.TakeLast(limit).Select(m => (JsonNode)Message(c, m)).ToArray()));
                }
            });
            api.MapGet(prefix + "/messages/{messageId}", (HttpContext c, string key, string messageId) =>
            {
                using (State.Gate.EnterScope())
                    return Json(Message(c, actorFor(c, key).Room.Messages.FirstOrDefault(m => m.Id == messageId)
                        ?? throw new Refusal(404, "Message not found.", "notFound")));
            });
            api.MapPost(prefix + "/messages", async (HttpContext c, string key) =>
            {
                var text = Str(await BodyAsync(c), "body")?.Trim() ?? "";
                if (text.Length is 0 or > MaxMessageLength) throw new Refusal(400, "A message has 1 to 4000 characters.", "invalidBody");
                return await PostAsync(c, Who(c, key, actorFor), m => m.Body = text);
            });
            api.MapPost(prefix + "/messages/screenshot", async (HttpContext c, string key) =>
            {
                var body = await BodyAsync(c);
                var actor = Who(c, key, actorFor);
                var file = Staged(actor, Str(body, "fileId"));
                return await PostAsync(c, actor, m => { m.Body = Str(body, "body")?.Trim() ?? ""; m.FileIds.Add(file.Id); });
            });
            api.MapPost(prefix + "/messages/gallery", async (HttpContext c, string key) =>
            {
                var ids = Strings(await BodyAsync(c), "fileIds");
                if (ids.Count is < 2 or > 10) throw new Refusal(400, "A gallery has 2 to 10 pictures.");
                var actor = Who(c, key, actorFor);
                var files = ids.Select(id => Staged(actor, id)).ToList();
                return await PostAsync(c, actor, m => m.FileIds.AddRange(files.Select(f => f.Id)));
            });
            api.MapGet(prefix + "/meeting-cards/{meetingId}/ics", (HttpContext c, string key, string meetingId) =>
            {
                using (State.Gate.EnterScope())
                {
                    var actor = actorFor(c, key);
                    if (!State.Meetings.TryGetValue(meetingId, out var meeting) || meeting.WorkspaceId != actor.Workspace.Id)
                        throw new Refusal(404, "Meeting not found.", "notFound");
                    return Results.Bytes(Encoding.UTF8.GetBytes(Ics(meeting)), "text/calendar", $"{meeting.Name}.ics");
                }
            });
            // Signed in, a preview is addressed on its own; a guest reaches it through the call's code.
            api.MapPost((prefix == "/i/{key}" ? prefix : "") + "/link-previews/{previewId}/view-link", (HttpContext c, string previewId) =>
            {
                using (State.Gate.EnterScope())
                {
                    IEnumerable<RoomRecord> rooms;
                    if (prefix == "/i/{key}") rooms = [CodeActor(c, (string)c.Request.RouteValues["key"]!).Room];
                    else { var user = Caller(c); rooms = State.Rooms.Values.Where(r => State.RoleOf(r.WorkspaceId, user.Id) is not null); }
                    if (!rooms.SelectMany(r => r.Messages).SelectMany(m => m.Previews).Any(p => (string?)p["id"] == previewId))
                        throw new Refusal(404, "Preview not found.", "notFound");
                    return Json(FileLink(c, "preview:" + previewId, ViewLifetime));
                }
            });
        }

        api.MapPost("/rooms/{id}/messages/figma", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            var links = Strings(body, "links");
            var layout = Str(body, "layout") ?? "single";
            if (links.Count == 0 || links.Any(l => !IsFigmaUrl(l)) || layout is not ("single" or "gallery" or "compare"))
                throw new Refusal(400, "Only figma.com links can be shared.");
            var actor = Who(c, id, (cc, k) => MemberActor(cc, k));
            if (!actor.User!.Connected.Contains("figma")) throw new Refusal(409, "Connect Figma first.", "figmaDisconnected");
            return await PostAsync(c, actor, m =>
            {
                m.LinkLayout = layout;
                m.Previews = links.Select((url, i) => Obj(("id", Ids.New()), ("position", i), ("url", url),
                    ("title", FigmaTitle(url)), ("state", "ready"), ("renderedAt", Iso(State.Now)))).ToList();
            });
        });

        api.MapPost("/messages/{messageId}/previews/{previewId}/refresh", async (HttpContext c, string messageId, string previewId) =>
        {
            MessageRecord message;
            JsonObject wire;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                message = State.Rooms.Values.Where(r => State.RoleOf(r.WorkspaceId, user.Id) is not null)
                    .SelectMany(r => r.Messages).FirstOrDefault(m => m.Id == messageId) ?? throw new Refusal(404, "Message not found.", "notFound");
                var preview = message.Previews.FirstOrDefault(p => (string?)p["id"] == previewId) ?? throw new Refusal(404, "Preview not found.", "notFound");
                if (DateTimeOffset.TryParse((string?)preview["renderedAt"], out var at) && State.Now - at < PreviewRefreshGap)
                {
                    preview["refreshRefused"] = true;
                    throw new Refusal(429, "This frame was refreshed a moment ago.", "rateLimited");
                }
                preview["renderedAt"] = Iso(State.Now);
                preview.Remove("refreshRefused");
                wire = Message(c, message);
            }
            await AnnounceUpdateAsync(message, wire);
            return Json(wire);
        });

        api.MapPost("/figma/links/resolve", async (HttpContext c) =>
        {
            var url = Str(await BodyAsync(c), "url") ?? "";
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                if (!IsFigmaUrl(url)) throw new Refusal(400, "Not a Figma link.");
                if (!State.Integrations.Contains("figma")) throw new Refusal(404, "Figma is not offered.", "notConfigured");
                if (!user.Connected.Contains("figma")) return Json(new JsonObject { ["state"] = "not-connected" });
                return Json(new JsonObject { ["state"] = "ok", ["title"] = FigmaTitle(url) });
            }
        });

        api.MapPost("/rooms/{id}/messages/meeting", async (HttpContext c, string id) =>
        {
            var meetingId = Str(await BodyAsync(c), "meetingId");
            var actor = Who(c, id, (cc, k) => MemberActor(cc, k));
            using (State.Gate.EnterScope())
                if (meetingId is null || !State.Meetings.TryGetValue(meetingId, out var m) || m.WorkspaceId != actor.Workspace.Id)
                    throw new Refusal(404, "Meeting not found.", "notFound");
            return await PostAsync(c, actor, m => m.MeetingId = meetingId);
        });
    }

    private (string, Func<HttpContext, string, Actor>)[] RoomScopes() =>
        [("/rooms/{key}", (c, k) => MemberActor(c, k)), ("/i/{key}", (c, k) => CodeActor(c, k))];

    private Actor Who(HttpContext c, string key, Func<HttpContext, string, Actor> actorFor)
    {
        using (State.Gate.EnterScope()) return actorFor(c, key);
    }

    private static bool IsFigmaUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" && u.Host is "figma.com" or "www.figma.com";

    private static string FigmaTitle(string url) =>
        Uri.UnescapeDataString(new Uri(url).Segments.LastOrDefault()?.Trim('/') ?? "Figma").Replace('-', ' ');

    /// <summary>Adds a message to the room, pushes <c>message:new</c> to the workspace and answers with it.</summary>
    private async Task<IResult> PostAsync(HttpContext c, Actor actor, Action<MessageRecord> fill)
    {
        JsonObject wire;
        using (State.Gate.EnterScope())
        {
            var message = new MessageRecord
            {
                RoomId = actor.Room.Id, UserId = actor.User?.Id, AuthorIdentity = actor.Identity,
                GuestName = actor.IsGuest ? actor.Name : null, CreatedAt = State.Now,
            };
            fill(message);
            foreach (var id in message.FileIds) State.Files[id].Committed = true;
            actor.Room.Messages.Add(message);
            wire = Message(c, message);
        }
        await Presence.ToWorkspaceAsync(actor.Workspace.Id, "message:new", new JsonObject { ["roomId"] = actor.Room.Id, ["message"] = wire.DeepClone() });
        return Json(wire);
    }

    /// <summary>A changed message: <c>message:updated</c> on the presence socket and <c>chat-update</c> data in the LiveKit room.</summary>
    private async Task AnnounceUpdateAsync(MessageRecord message, JsonObject wire)
    {
        string workspaceId;
        using (State.Gate.EnterScope()) workspaceId = State.Rooms[message.RoomId].WorkspaceId;
        LiveKit.SendData(message.RoomId, "chat-update", Encoding.UTF8.GetBytes(new JsonObject { ["type"] = "message-updated", ["id"] = message.Id }.ToJsonString()));
        await Presence.ToWorkspaceAsync(workspaceId, "message:updated", new JsonObject { ["roomId"] = message.RoomId, ["message"] = wire.DeepClone() });
    }

    private JsonObject Message(HttpContext c, MessageRecord m)
    {
        var author = m.UserId is not null && State.Users.TryGetValue(m.UserId, out var u)
            ? Obj(("id", u.Id), ("name", DisplayName(u)), ("avatarUrl", MediaUrl(c, u.AvatarKey))) : null;
        var attachments = m.FileIds.Select(id => (JsonNode)Attachment(State.Files[id])).ToArray();
        return Obj(
            ("id", m.Id), ("roomId", m.RoomId), ("userId", m.UserId), ("authorIdentity", m.AuthorIdentity), ("body", m.Body),
            ("createdAt", Iso(m.CreatedAt)), ("author", author), ("guestName", m.GuestName),
            ("attachment", attachments.Length == 1 ? attachments[0]!.DeepClone() : null),
            ("attachments", attachments.Length > 0 ? new JsonArray(attachments) : null),
            ("meeting", m.MeetingId is not null && State.Meetings.TryGetValue(m.MeetingId, out var meeting) ? MeetingCard(c, meeting) : null),
            ("linkLayout", m.LinkLayout),
            ("linkPreviews", m.Previews.Count > 0 ? new JsonArray(m.Previews.Select(p => (JsonNode)p.DeepClone()).ToArray()) : null));
    }

    private static string Ics(MeetingRecord m)
    {
        static string T(DateTimeOffset at) => at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");
        return string.Join("\r\n",
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Taltenor//Stand-in//EN", "BEGIN:VEVENT",
            $"UID:{m.Id}@taltenor", $"DTSTAMP:{T(DateTimeOffset.UtcNow)}", $"DTSTART:{T(m.StartsAt)}",
            $"DTEND:{T(m.StartsAt.AddMinutes(m.DurationMinutes))}", $"SUMMARY:{m.Name.Replace(",", "\\,").Replace(";", "\\;")}",
            m.Cancelled ? "STATUS:CANCELLED" : "STATUS:CONFIRMED", "END:VEVENT", "END:VCALENDAR", "");
    }
}
