// Stands in for the Taltenor server: room timers and polls, kept in the LiveKit room metadata's "events".
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public const long MaxTimerMs = 3_599_000;

    private void MapRoomEvents(RouteGroupBuilder api, string basePath, Func<HttpContext, string, Actor> actorFor)
    {
        var events = api.MapGroup(basePath);
        Actor Who(HttpContext c, string key) { using (State.Gate.EnterScope()) return actorFor(c, key); }

        events.MapPost("/timers", async (HttpContext c, string key) =>
        {
            var duration = Long(await BodyAsync(c), "durationMs") ?? 0;
            var actor = Who(c, key);
            if (duration is <= 0 or > MaxTimerMs) throw new Refusal(400, "A timer runs up to 59:59.");
            return EditEvents(actor, items =>
            {
                if (items.Any(i => (string?)i!["kind"] == "timer")) throw Busy(actor);
                var now = State.Now;
                items.Add(new JsonObject
                {
                    ["id"] = Ids.New(), ["kind"] = "timer", ["at"] = Ms(now), ["by"] = By(actor),
                    ["durationMs"] = duration, ["state"] = "running", ["endsAt"] = Ms(now) + duration,
                });
            });
        });

        events.MapPost("/timers/{timerId}/{action}", (HttpContext c, string key, string timerId, string action) =>
        {
            var actor = Who(c, key);
            return EditEvents(actor, items =>
            {
                var timer = Find(items, timerId, "timer");
                var now = Ms(State.Now);
                var running = (string?)timer["state"] == "running";
                switch (action)
                {
                    case "pause" when running:
                        timer["remainingMs"] = Math.Max(0, (long)timer["endsAt"]! - now);
                        timer.Remove("endsAt");
                        timer["state"] = "paused";
                        break;
                    case "resume" when !running:
                        timer["endsAt"] = now + (long)timer["remainingMs"]!;
                        timer.Remove("remainingMs");
                        timer["state"] = "running";
                        break;
                    case "add-minute":
                        var field = running ? "endsAt" : "remainingMs";
                        var left = running ? (long)timer["endsAt"]! - now : (long)timer["remainingMs"]!;
                        var added = Math.Min(60_000, MaxTimerMs - left);
                        timer[field] = (long)timer[field]! + added;
                        timer["durationMs"] = (long)timer["durationMs"]! + added;
                        break;
                    case "stop":
                        items.Remove(timer);
                        break;
                    case "pause" or "resume":
                        break;
                    default:
                        throw new Refusal(404, "Unknown timer action.", "notFound");
                }
            });
        });

        events.MapPost("/polls", async (HttpContext c, string key) =>
        {
            var body = await BodyAsync(c);
            var answers = Strings(body, "answers").Select(a => a.Trim()).ToList();
            var question = Str(body, "question")?.Trim();
            if (answers.Count is < 2 or > 8 || answers.Any(a => a.Length == 0)) throw new Refusal(400, "A poll has 2 to 8 answers.");
            var actor = Who(c, key);
            return EditEvents(actor, items =>
            {
                if (items.Any(i => (string?)i!["kind"] == "poll" && (string?)i["state"] == "open")) throw Busy(actor);
                items.Remove(items.FirstOrDefault(i => (string?)i!["kind"] == "poll"));
                items.Add(new JsonObject
                {
                    ["id"] = Ids.New(), ["kind"] = "poll", ["at"] = Ms(State.Now), ["by"] = By(actor),
                    ["question"] = string.IsNullOrEmpty(question) ? null : question,
                    ["answers"] = new JsonArray(answers.Select(a => (JsonNode)a).ToArray()),
                    ["counts"] = new JsonArray(answers.Select(_ => (JsonNode)0).ToArray()), ["voterCount"] = 0, ["state"] = "open",
                });
            });
        });

        events.MapPost("/polls/{pollId}/votes", async (HttpContext c, string key, string pollId) =>
        {
            var answer = Long(await BodyAsync(c), "answer") ?? -1;
            var actor = Who(c, key);
            EditEvents(actor, items =>
            {
                var poll = Find(items, pollId, "poll");
                if ((string?)poll["state"] != "open") throw new Refusal(409, "The poll is closed.", "pollClosed");
                var counts = poll["counts"]!.AsArray();
                if (answer < 0 || answer >= counts.Count) throw new Refusal(400, "No such answer.");
                var votes = actor.Room.Votes.TryGetValue(pollId, out var v) ? v : actor.Room.Votes[pollId] = [];
                if (!votes.TryAdd(actor.Identity, (int)answer)) throw new Refusal(409, "You already voted.", "alreadyVoted");
                counts[(int)answer] = (int)counts[(int)answer]! + 1;
                poll["voterCount"] = votes.Count;
            });
            return Json(new JsonObject { ["answer"] = answer });
        });

        events.MapGet("/polls/{pollId}/votes/mine", (HttpContext c, string key, string pollId) =>
        {
            var actor = Who(c, key);
            using (State.Gate.EnterScope())
            {
                Find(EventItems(actor.Room), pollId, "poll");
                int? mine = actor.Room.Votes.TryGetValue(pollId, out var v) && v.TryGetValue(actor.Identity, out var a) ? a : null;
                return Json(new JsonObject { ["answer"] = mine });
            }
        });

        events.MapPost("/polls/{pollId}/close", (HttpContext c, string key, string pollId) =>
        {
            var actor = Who(c, key);
            return EditEvents(actor, items =>
            {
                var poll = Find(items, pollId, "poll");
                if ((string?)poll["state"] != "open") throw new Refusal(409, "The poll is closed.", "pollClosed");
                poll["state"] = "closed";
                poll["closedAt"] = Ms(State.Now);
            });
        });
    }

    private static JsonObject By(Actor actor) => new() { ["id"] = actor.Identity, ["name"] = actor.Name };

    private JsonArray EventItems(RoomRecord room)
    {
        var events = room.Meta["events"] as JsonObject ?? (JsonObject)(room.Meta["events"] = new JsonObject { ["v"] = 1, ["items"] = new JsonArray() });
        var items = events["items"]!.AsArray();
        // A running timer past its end is over.
        foreach (var done in items.Where(i => (string?)i!["state"] == "running" && (long)i["endsAt"]! <= Ms(State.Now)).ToList())
            items.Remove(done);
        return items;
    }

    private static JsonObject Find(JsonArray items, string id, string kind) =>
        items.OfType<JsonObject>().FirstOrDefault(i => (string?)i["id"] == id && (string?)i["kind"] == kind)
        ?? throw new Refusal(404, "It has ended.", "eventNotFound");

    private Refusal Busy(Actor actor) => new(409, "Another one is already running.", "eventBusy",
        new JsonObject { ["events"] = actor.Room.Meta["events"]?.DeepClone() });

    private IResult EditEvents(Actor actor, Action<JsonArray> edit)
    {
        using (State.Gate.EnterScope())
        {
            edit(EventItems(actor.Room));
            WriteMeta(actor.Room);
        }
        return Results.NoContent();
    }
}
