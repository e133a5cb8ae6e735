// Stands in for the Taltenor server: call control (LiveKit grants, knocks, locks, removal, mute for all,
// recording, consent, roster changes), all written into the LiveKit room through LiveKitLink.
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public static readonly TimeSpan GrantLifetime = TimeSpan.FromHours(6);
    public static readonly TimeSpan RosterDecisionWindow = TimeSpan.FromSeconds(60);

    private void MapCalls(RouteGroupBuilder api)
    {
        api.MapPost("/rooms/{id}/livekit-token", (HttpContext c, string id) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            return Json(Grant(c, actor, null));
        });

        api.MapPost("/i/{code}/livekit-token", async (HttpContext c, string code) =>
        {
            var displayName = Str(await BodyAsync(c), "displayName")?.Trim();
            Actor actor;
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var room = State.RoomByCode(code) ?? throw new Refusal(404, "This meeting link has expired.", "notFound");
                var ws = State.Workspaces[room.WorkspaceId];
                var role = State.RoleOf(ws.Id, user.Id);
                if (room.MembersOnly && role is null) throw new Refusal(403, "This meeting is for workspace members.", "forbidden");
                var name = string.IsNullOrEmpty(displayName) ? DisplayName(user) : displayName;
                actor = role is null
                    ? new Actor("guest_" + Jwt.Base64Url(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(room.Id + user.Id)))[..12], name, user, null, room, ws)
                    : new Actor(user.Id, name, user, role, room, ws);
            }
            return Json(Grant(c, actor, code));
        });

        api.MapPost("/rooms/{id}/knock", async (HttpContext c, string id) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            var room = actor.Room;
            if (!room.Locked) throw new Refusal(409, "The room is open.", "roomNotLocked");
            var inside = Presence.Occupants(room);
            if (inside.Count == 0) throw new Refusal(409, "Nobody is in the room to let you in.", "roomEmpty");
            using (State.Gate.EnterScope()) room.Knocks[actor.Identity] = actor.Name;
            await Presence.ToWorkspaceAsync(room.WorkspaceId, "room:knock", Obj(("roomId", id), ("userId", actor.Identity), ("name", actor.Name)));
            bool delivered;
            using (State.Gate.EnterScope()) delivered = inside.Any(i => State.RoleOf(room.WorkspaceId, i) is not null);
            return Json(new JsonObject { ["delivered"] = delivered });
        });

        api.MapPost("/rooms/{id}/knock/answer", async (HttpContext c, string id) =>
        {
            var body = await BodyAsync(c);
            var userId = Str(body, "userId") ?? throw new Refusal(400, "userId is missing.");
            var approved = Bool(body, "approved") ?? false;
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            if (!Presence.Occupants(actor.Room).Contains(actor.Identity)) throw new Refusal(409, "Join the call to answer.", "notInRoom");
            using (State.Gate.EnterScope())
            {
                if (!actor.Room.Knocks.Remove(userId)) throw new Refusal(409, "Someone already answered.", "alreadyDecided");
                if (approved) actor.Room.Admitted.Add(userId);
            }
            await Presence.ToWorkspaceAsync(actor.Room.WorkspaceId, "room:knock:answered",
                new JsonObject { ["roomId"] = id, ["userId"] = userId, ["approved"] = approved });
            return Results.NoContent();
        });

        api.MapPost("/rooms/{id}/lock", async (HttpContext c, string id) =>
        {
            var locked = Bool(await BodyAsync(c), "locked") ?? throw new Refusal(400, "locked is missing.");
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            if (!Presence.Occupants(actor.Room).Contains(actor.Identity)) throw new Refusal(409, "Join the call to lock it.", "notInRoom");
            using (State.Gate.EnterScope())
            {
                actor.Room.Meta["locked"] = locked;
                actor.Room.Meta["lockedByName"] = locked ? actor.Name : null;
                actor.Room.Admitted.Clear();
                if (locked) foreach (var inside in Presence.Occupants(actor.Room)) actor.Room.Admitted.Add(inside);
                WriteMeta(actor.Room);
            }
            await Presence.ToWorkspaceAsync(actor.Room.WorkspaceId, "room:lock", new JsonObject { ["roomId"] = id, ["locked"] = locked });
            return Results.NoContent();
        });

        api.MapDelete("/rooms/{r}/participants/{identity}", async (HttpContext c, string r, string identity) =>
        {
            Actor actor;
            using (State.Gate.EnterScope())
            {
                var room = LiveRoom(r);
                var callToken = Tokens.Verify(c.Request.Headers["X-Call-Token"].ToString(), State.Now);
                var remover = UserForAccessToken(c.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
                if (remover is null && callToken is null) throw new Refusal(401, "Sign in to remove someone.", "signInRequired");
                var ws = State.Workspaces[room.WorkspaceId];
                var role = State.RoleOf(ws.Id, remover?.Id);
                if (role is null) throw new Refusal(403, "Sign in to remove someone.", "signInRequired");
                actor = new Actor((string?)callToken?["sub"] ?? remover!.Id, DisplayName(remover!), remover, role, room, ws);
            }
            var occupants = Presence.Occupants(actor.Room);
            if (!occupants.Contains(actor.Identity)) throw new Refusal(409, "Join the call to remove someone.", "notInRoom");
            if (!occupants.Contains(identity)) throw new Refusal(409, "They already left.", "participantNotInRoom");
            if (identity == actor.Room.CreatedById) throw new Refusal(403, "The room's creator can't be removed.", "cannotRemoveCreator");
            LiveKit.RemoveParticipant(actor.Room.Id, identity);
            using (State.Gate.EnterScope()) actor.Room.Admitted.Remove(identity);
            await Presence.RemovedAsync(actor.Room, identity);
            return Results.NoContent();
        });

        api.MapPost("/rooms/{r}/participants/{identity}/mute-for-all", (HttpContext c, string r, string identity) => MuteForAll(c, r, identity, true));
        api.MapDelete("/rooms/{r}/participants/{identity}/mute-for-all", (HttpContext c, string r, string identity) => MuteForAll(c, r, identity, false));

        api.MapPost("/rooms/{id}/recording/start", (HttpContext c, string id) => Recording(c, id, true));
        api.MapPost("/rooms/{id}/recording/stop", (HttpContext c, string id) => Recording(c, id, false));
        api.MapPost("/rooms/{id}/recording/consent", async (HttpContext c, string id) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            return await ConsentAsync(c, actor);
        });
        api.MapPost("/i/{code}/recording/consent", async (HttpContext c, string code) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = CodeActor(c, code);
            return await ConsentAsync(c, actor);
        });
        api.MapPost("/rooms/{id}/roster-change", async (HttpContext c, string id) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = MemberActor(c, id);
            return await RosterDecisionAsync(c, actor);
        });
        api.MapPost("/i/{code}/roster-change", async (HttpContext c, string code) =>
        {
            Actor actor;
            using (State.Gate.EnterScope()) actor = CodeActor(c, code);
            return await RosterDecisionAsync(c, actor);
        });

        MapRoomEvents(api, "/rooms/{key}/events", (c, key) => MemberActor(c, key));
        MapRoomEvents(api, "/i/{key}/events", (c, key) => CodeActor(c, key));
    }

    /// <summary>The LiveKit grant: a token for the LiveKit room named after the room id, and what the caller may do there.</summary>
    private JsonObject Grant(HttpContext c, Actor actor, string? code)
    {
        var room = actor.Room;
        var inside = Presence.Occupants(room);
        using (State.Gate.EnterScope())
        {
            if (room.Locked && !room.Admitted.Contains(actor.Identity) && !inside.Contains(actor.Identity))
            {
                if (inside.Count == 0) { room.Meta["locked"] = false; room.Meta["lockedByName"] = null; WriteMeta(room); }
                else throw new Refusal(403, $"{(string?)room.Meta["lockedByName"] ?? "Someone"} locked this room. Knock to ask to come in.", "roomLocked");
            }
            var member = !actor.IsGuest;
            var chatToken = Tokens.Sign(Obj(("sub", actor.Identity), ("name", actor.Name), ("uid", actor.User?.Id), ("room", room.Id),
                ("kind", "chat"), ("exp", (State.Now + GrantLifetime).ToUnixTimeSeconds())));
            var participantMeta = Obj(("avatarUrl", MediaUrl(c, actor.User?.AvatarKey)),
                ("creator", room.CreatedById == actor.User?.Id ? true : null)).ToJsonString();
            var ws = actor.Workspace;
            return Obj(
                ("token", LiveKit.Token(room.Id, actor.Identity, actor.Name, participantMeta,
                    room.MutedForAll.Contains(actor.Identity) ? new Dictionary<string, string> { ["mutedForAll"] = "1" } : [])),
                ("url", LiveKit.Url(c)), ("identity", actor.Identity), ("roomId", room.Id),
                ("canRecord", member), ("canLock", member),
                ("recordingRequiresPlan", member ? Plans.RecordingRequires(ws.Plan) : null),
                ("autoStartRecording", false), ("chatToken", chatToken), ("displayName", actor.Name),
                ("sharePath", actor.IsGuest && code is not null ? "/i/" + code : null),
                ("branding", Obj(("workspaceName", ws.Name), ("cameraImageUrl", MediaUrl(c, ws.HomeImageKey)), ("logoPosition", "BOTTOM_RIGHT"))),
                ("canAttachWorkspaceFiles", member), ("memberWorkspaceId", member ? ws.Id : null),
                ("figmaAvailable", State.Integrations.Contains("figma")), ("serverNow", Ms(State.Now)), ("workspaceName", ws.Name));
        }
    }

    private IResult MuteForAll(HttpContext c, string roomId, string identity, bool mute)
    {
        Actor actor;
        using (State.Gate.EnterScope()) actor = MemberActor(c, roomId);
        var occupants = Presence.Occupants(actor.Room);
        if (!occupants.Contains(actor.Identity)) throw new Refusal(409, "Join the call first.", "notInRoom");
        if (mute && !occupants.Contains(identity)) throw new Refusal(409, "They already left.", "participantNotInRoom");
        using (State.Gate.EnterScope())
        {
            if (mute && actor.Room.MutedForAll.Contains(identity)) throw new Refusal(409, "Their microphone is already off.", "microphoneOff");
            if (mute) actor.Room.MutedForAll.Add(identity); else actor.Room.MutedForAll.Remove(identity);
        }
        if (mute) LiveKit.MuteMicrophone(roomId, identity);
        LiveKit.SetParticipantAttribute(roomId, identity, "mutedForAll", mute ? "1" : null);
        return Results.NoContent();
    }

    private IResult Recording(HttpContext c, string roomId, bool start)
    {
        using (State.Gate.EnterScope())
        {
            var actor = MemberActor(c, roomId);
            var room = actor.Room;
            var ws = actor.Workspace;
            var recording = room.Meta["recording"]?.GetValue<bool>() == true;
            if (start && !recording)
            {
                if (Plans.RecordingRequires(ws.Plan) is { } plan)
                    throw new Refusal(403, $"Recording needs the {plan} plan.", "planRequired", new JsonObject { ["requiredPlan"] = plan });
                if (Plans.RecordingAllowance(ws.Plan) is { } allowance)
                {
                    var since = State.Now - Plans.RecordingWindow;
                    var used = ws.Recorded.Where(s => s.To > since).Sum(s => (s.To - (s.From < since ? since : s.From)).TotalSeconds);
                    if (used >= allowance.TotalSeconds)
                    {
                        var windowEnd = ws.Recorded.Where(s => s.To > since).Min(s => s.From) + Plans.RecordingWindow;
                        throw new Refusal(403, "This workspace has used its recording time for now.", "recordingAllowanceSpent",
                            new JsonObject { ["requiredPlan"] = "ultra", ["windowEnd"] = Iso(windowEnd) });
                    }
                }
                room.Meta["recording"] = true;
                room.Meta["recordingAuto"] = false;
                room.Meta["recordingStartedAt"] = Iso(State.Now);
                // The answers were to the last recording: the client reads them off the participant attribute.
                foreach (var identity in room.Consent.Keys) LiveKit.SetParticipantAttribute(room.Id, identity, "recordingConsent", null);
                room.Consent.Clear();
                WriteMeta(room);
            }
            else if (!start && recording)
            {
                if (DateTimeOffset.TryParse((string?)room.Meta["recordingStartedAt"], out var from)) ws.Recorded.Add((from, State.Now));
                room.Meta.Remove("recording");
                room.Meta.Remove("recordingAuto");
                room.Meta.Remove("recordingStartedAt");
                room.Meta.Remove("rosterChange");
                WriteMeta(room);
            }
            return Json(new JsonObject { ["recording"] = start });
        }
    }

    private async Task<IResult> ConsentAsync(HttpContext c, Actor actor)
    {
        var answer = Str(await BodyAsync(c), "answer");
        if (answer is not ("agreed" or "declined")) throw new Refusal(400, "answer is agreed or declined.");
        using (State.Gate.EnterScope())
        {
            if (actor.Room.Meta["recording"]?.GetValue<bool>() != true) return Json(new JsonObject { ["answer"] = null });
            actor.Room.Consent[actor.Identity] = answer;
            LiveKit.SetParticipantAttribute(actor.Room.Id, actor.Identity, "recordingConsent", answer);
            return Json(new JsonObject { ["answer"] = answer });
        }
    }

    /// <summary>While recording, people joining or leaving open a roster change the room decides on.</summary>
    public void RosterChanged(string roomId)
    {
        if (!State.Rooms.TryGetValue(roomId, out var room)) return;
        var now = Presence.Occupants(room);
        using (State.Gate.EnterScope())
        {
            var before = room.Meta["rosterSeen"] is JsonArray seen ? seen.Select(n => (string)n!).ToHashSet() : null;
            room.Meta["rosterSeen"] = new JsonArray(now.Order().Select(i => (JsonNode)i).ToArray());
            if (before is null || room.Meta["recording"]?.GetValue<bool>() != true) return;
            var joined = now.Except(before).ToList();
            var left = before.Except(now).ToList();
            if (joined.Count + left.Count == 0) return;
            var change = room.Meta["rosterChange"] as JsonObject ?? new JsonObject
            {
                ["firstChangeAt"] = Iso(State.Now), ["endsAt"] = Iso(State.Now + RosterDecisionWindow),
                ["joined"] = new JsonArray(), ["left"] = new JsonArray(), ["continueBy"] = new JsonArray(),
            };
            JsonNode Person(string identity) => new JsonObject
            {
                ["identity"] = identity, ["name"] = State.Users.TryGetValue(identity, out var u) ? DisplayName(u) : identity,
            };
            foreach (var i in joined) change["joined"]!.AsArray().Add(Person(i));
            foreach (var i in left) change["left"]!.AsArray().Add(Person(i));
            room.Meta["rosterChange"] = change;
            WriteMeta(room);
        }
    }

    private async Task<IResult> RosterDecisionAsync(HttpContext c, Actor actor)
    {
        var outcome = Str(await BodyAsync(c), "outcome");
        if (outcome is not ("continue" or "new")) throw new Refusal(400, "outcome is continue or new.");
        using (State.Gate.EnterScope())
        {
            var room = actor.Room;
            if (room.Meta["rosterChange"] is not JsonObject change)
                throw new Refusal(409, room.Meta["rosterDecision"] is null ? "Nothing changed." : "Someone already decided.",
                    room.Meta["rosterDecision"] is null ? "noRosterChange" : "alreadyDecided");
            room.Meta.Remove("rosterChange");
            room.Meta["rosterDecision"] = new JsonObject
            {
                ["firstChangeAt"] = change["firstChangeAt"]?.DeepClone(), ["at"] = Iso(State.Now),
                ["joined"] = change["joined"]?.DeepClone(), ["left"] = change["left"]?.DeepClone(),
                ["outcome"] = outcome == "new" ? "NEW" : "CONTINUE", ["byName"] = actor.Name,
            };
            if (outcome == "new") room.Meta["meetingStartedAt"] = Iso(State.Now);
            WriteMeta(room);
        }
        return Results.NoContent();
    }

    /// <summary>Writes the room's metadata (what the client reads) into its LiveKit room.</summary>
    private void WriteMeta(RoomRecord room)
    {
        var meta = (JsonObject)room.Meta.DeepClone();
        meta.Remove("rosterSeen");
        foreach (var key in meta.Where(p => p.Value is null).Select(p => p.Key).ToList()) meta.Remove(key);
        LiveKit.SetRoomMetadata(room.Id, meta.ToJsonString());
    }
}
