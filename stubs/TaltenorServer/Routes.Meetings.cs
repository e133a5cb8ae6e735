// Stands in for the Taltenor server: scheduled meetings, each with its own room, and their chat cards.
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public const int MeetingsPerHour = 20;

    private void MapMeetings(RouteGroupBuilder api)
    {
        api.MapGet("/workspaces/{id}/scheduled-meetings", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                MemberWorkspace(id, user, out var role);
                return Json(new JsonArray(State.Meetings.Values.Where(m => m.WorkspaceId == id && !m.Cancelled)
                    .OrderBy(m => m.StartsAt).Select(m => (JsonNode)Meeting(c, m, user, role)).ToArray()));
            }
        });

        api.MapPost("/workspaces/{id}/scheduled-meetings", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            MeetingRecord meeting;
            JsonObject wire;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                MemberWorkspace(id, user, out var role);
                if (user.VerifiedAt is null) throw new Refusal(403, "Verify your email address to schedule meetings.", "emailNotVerified");
                State.MeetingCreations.RemoveAll(m => m.At < State.Now.AddHours(-1));
                if (State.MeetingCreations.Count(m => m.UserId == user.Id) >= MeetingsPerHour)
                    throw new Refusal(429, "Too many meetings scheduled. Try again later.", "rateLimited");
                meeting = new MeetingRecord { WorkspaceId = id, OrganizerId = user.Id };
                ApplyMeeting(meeting, body, creating: true);
                var room = new RoomRecord
                {
                    WorkspaceId = id, Name = meeting.Name, Slug = "m-" + Ids.Code(10), IsPersistent = false, InviteCode = Ids.Code(10),
                    CreatedById = user.Id, CreatedAt = State.Now, MeetingId = meeting.Id, MeetingStartsAt = meeting.StartsAt,
                    MembersOnly = meeting.MembersOnly, ExpiresAt = meeting.StartsAt.AddMinutes(meeting.DurationMinutes).AddHours(12),
                };
                meeting.RoomId = room.Id;
                State.Rooms[room.Id] = room;
                State.Meetings[meeting.Id] = meeting;
                State.MeetingCreations.Add((user.Id, State.Now));
                wire = Meeting(c, meeting, user, role);
            }
            await Presence.ToWorkspaceAsync(id, "room:created", new JsonObject { ["roomId"] = meeting.RoomId });
            return Json(wire);
        });

        api.MapGet("/scheduled-meetings/{id}", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var (meeting, user, role) = OwnMeeting(c, id, edit: false);
                return Json(Meeting(c, meeting, user, role));
            }
        });

        api.MapPatch("/scheduled-meetings/{id}", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            MeetingRecord meeting;
            JsonObject wire;
            using (State.Gate.EnterScope())
            {
                (meeting, var user, var role) = OwnMeeting(c, id, edit: true);
                ApplyMeeting(meeting, body, creating: false);
                if (State.Rooms.TryGetValue(meeting.RoomId, out var room))
                {
                    room.Name = meeting.Name;
                    room.MeetingStartsAt = meeting.StartsAt;
                    room.MembersOnly = meeting.MembersOnly;
                }
                wire = Meeting(c, meeting, user, role);
            }
            await Presence.ToWorkspaceAsync(meeting.WorkspaceId, "scheduled-meeting:updated", new JsonObject { ["meeting"] = MeetingCard(c, meeting) });
            return Json(wire);
        });

        api.MapDelete("/scheduled-meetings/{id}", async (HttpContext c, string id) =>
        {
            MeetingRecord meeting;
            using (State.Gate.EnterScope())
            {
                (meeting, _, _) = OwnMeeting(c, id, edit: true);
                meeting.Cancelled = true;
                State.Rooms.Remove(meeting.RoomId);
            }
            await Presence.ToWorkspaceAsync(meeting.WorkspaceId, "scheduled-meeting:updated", new JsonObject { ["meeting"] = MeetingCard(c, meeting) });
            return Json(new JsonObject());
        });
    }

    private (MeetingRecord, UserRecord, string) OwnMeeting(HttpContext c, string id, bool edit)
    {
        var user = Caller(c);
        if (!State.Meetings.TryGetValue(id, out var meeting) || meeting.Cancelled) throw new Refusal(404, "Meeting not found.", "notFound");
        MemberWorkspace(meeting.WorkspaceId, user, out var role);
        if (!edit) return (meeting, user, role);
        if (meeting.OrganizerId != user.Id && !Plans.CanManageRooms(role)) throw new Refusal(403, "Only the organizer can change this meeting.", "forbidden");
        if (meeting.StartsAt.AddMinutes(meeting.DurationMinutes) <= State.Now) throw new Refusal(409, "This meeting is over.", "meetingOver");
        return (meeting, user, role);
    }

    private void ApplyMeeting(MeetingRecord m, JsonObject body, bool creating)
    {
        if (Str(body, "name")?.Trim() is { } name)
            m.Name = name.Length is > 0 and <= 120 ? name : throw new Refusal(400, "A meeting name has 1 to 120 characters.", "invalidName");
        else if (creating) throw new Refusal(400, "A meeting needs a name.", "invalidName");
        if (Str(body, "startsAt") is { } starts)
        {
            if (!DateTimeOffset.TryParse(starts, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                throw new Refusal(400, "startsAt is not a date.");
            if (at < State.Now.AddMinutes(-1)) throw new Refusal(422, "The start is in the past.", "startInPast");
            m.StartsAt = at;
        }
        else if (creating) throw new Refusal(400, "A meeting needs a start.");
        if (Str(body, "timeZone") is { } zone)
            m.TimeZone = TimeZoneInfo.TryFindSystemTimeZoneById(zone, out _) ? zone : throw new Refusal(400, "Unknown time zone.");
        if (Bool(body, "membersOnly") is { } membersOnly) m.MembersOnly = membersOnly;
        if (body["invitees"] is JsonArray)
        {
            var invitees = Strings(body, "invitees").Select(e => e.Trim().ToLowerInvariant()).Distinct().ToList();
            if (invitees.Any(e => !System.Net.Mail.MailAddress.TryCreate(e, out _))) throw new Refusal(400, "An invitee's address is not valid.");
            m.Invitees = invitees;
        }
    }

    private JsonObject Meeting(HttpContext c, MeetingRecord m, UserRecord viewer, string role)
    {
        var organizer = State.Users.GetValueOrDefault(m.OrganizerId);
        var invitees = new JsonArray();
        if (organizer is not null)
            invitees.Add(Obj(("email", organizer.Email), ("userId", organizer.Id), ("name", organizer.Name), ("avatarUrl", MediaUrl(c, organizer.AvatarKey)), ("isOrganizer", true)));
        foreach (var email in m.Invitees.Where(e => e != organizer?.Email.ToLowerInvariant()))
        {
            var u = State.UserByEmail(email);
            invitees.Add(Obj(("email", email), ("userId", u?.Id), ("name", u?.Name), ("avatarUrl", MediaUrl(c, u?.AvatarKey)), ("isOrganizer", false)));
        }
        return Obj(("id", m.Id), ("workspaceId", m.WorkspaceId), ("roomId", m.RoomId), ("name", m.Name), ("startsAt", Iso(m.StartsAt)),
            ("durationMinutes", m.DurationMinutes), ("timeZone", m.TimeZone), ("membersOnly", m.MembersOnly), ("organizerId", m.OrganizerId),
            ("invitees", invitees), ("canEdit", m.OrganizerId == viewer.Id || Plans.CanManageRooms(role)));
    }

    private JsonObject MeetingCard(HttpContext c, MeetingRecord m)
    {
        var people = m.Invitees.Select(e => State.UserByEmail(e)).ToList();
        return new JsonObject
        {
            ["id"] = m.Id, ["name"] = m.Name, ["startsAt"] = Iso(m.StartsAt), ["durationMinutes"] = m.DurationMinutes,
            ["cancelled"] = m.Cancelled, ["invitedCount"] = m.Invitees.Count,
            ["invitees"] = new JsonArray(people.Zip(m.Invitees).Select(p => (JsonNode)Obj(("name", p.First?.Name),
                ("avatarUrl", MediaUrl(c, p.First?.AvatarKey)), ("initial", (p.First?.Name ?? p.Second)[..1].ToUpperInvariant()))).ToArray()),
        };
    }
}
