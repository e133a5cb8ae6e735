// Stands in for the Taltenor server: the JSON shapes it answers with (camelCase, nulls left out) and its error body.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Taltenor.StandIn.Server;

/// <summary>
/// A refused request. Its body is what the client's APIError reads:
/// <c>{"error","message","code","refusalCode", …details}</c>.
/// </summary>
public sealed class Refusal(int status, string message, string? code = null, JsonObject? details = null) : Exception(message)
{
    public int Status { get; } = status;

    public JsonObject Body()
    {
        var body = new JsonObject { ["error"] = Message, ["message"] = Message };
        if (code is not null) { body["code"] = code; body["refusalCode"] = code; }
        foreach (var (key, value) in details ?? []) body[key] = value?.DeepClone();
        return body;
    }
}

public static class Wire
{
    public static string Iso(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static long Ms(DateTimeOffset at) => at.ToUnixTimeMilliseconds();

    /// <summary>An object of the pairs whose value isn't null.</summary>
    public static JsonObject Obj(params (string Key, JsonNode? Value)[] pairs)
    {
        var o = new JsonObject();
        foreach (var (key, value) in pairs) if (value is not null) o[key] = value;
        return o;
    }

    public static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(), "application/json", null, status);

    public static async Task<JsonObject> BodyAsync(HttpContext c)
    {
        try
        {
            var node = await JsonNode.ParseAsync(c.Request.Body);
            return node as JsonObject ?? throw new Refusal(400, "The request body must be a JSON object.");
        }
        catch (JsonException) { throw new Refusal(400, "The request body is not valid JSON."); }
    }

    public static string? Str(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static bool? Bool(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    public static long? Long(JsonObject body, string key) =>
        body[key] is JsonValue v && v.TryGetValue<double>(out var d) && d == Math.Floor(d) ? (long)d : null;

    public static List<string> Strings(JsonObject body, string key) =>
        body[key] is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToList() : [];

    /// <summary>The page <c>{items, nextCursor}</c> at the request's <c>cursor</c> (an offset) and <c>limit</c>.</summary>
    public static JsonObject Page<T>(HttpContext c, IReadOnlyList<T> all, Func<T, JsonNode> map)
    {
        var limit = int.TryParse(c.Request.Query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 100;
        var offset = int.TryParse(c.Request.Query["cursor"], out var o) && o >= 0 ? o : 0;
        var items = new JsonArray(all.Skip(offset).Take(limit).Select(map).ToArray());
        var next = offset + limit < all.Count ? (offset + limit).ToString(CultureInfo.InvariantCulture) : null;
        return new JsonObject { ["items"] = items, ["nextCursor"] = next };
    }

    public static string Origin(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    public static string? MediaUrl(HttpContext c, string? key) => key is null ? null : $"{Origin(c)}/media/{key}";

    public static JsonObject User(HttpContext c, UserRecord u) => Obj(
        ("id", u.Id), ("email", u.Email), ("name", u.Name), ("avatarUrl", MediaUrl(c, u.AvatarKey)),
        ("verifiedAt", u.VerifiedAt is { } v ? Iso(v) : null), ("createdAt", Iso(u.CreatedAt)));

    public static JsonObject Workspace(HttpContext c, WorkspaceRecord w) => Obj(
        ("id", w.Id), ("name", w.Name), ("slug", w.Slug), ("plan", w.Plan),
        ("branding", Obj(("homeImageUrl", MediaUrl(c, w.HomeImageKey)))));

    public static JsonObject Room(RoomRecord r) => Obj(
        ("id", r.Id), ("workspaceId", r.WorkspaceId), ("name", r.Name), ("slug", r.Slug),
        ("isPersistent", r.IsPersistent), ("inviteCode", r.InviteCode),
        ("expiresAt", r.ExpiresAt is { } e ? Iso(e) : null), ("pinnedAt", r.PinnedAt is { } p ? Iso(p) : null),
        ("createdById", r.CreatedById), ("locked", r.Locked), ("createdAt", Iso(r.CreatedAt)),
        ("scheduled", r.MeetingId is null ? null : Obj(("meetingId", r.MeetingId), ("startsAt", Iso(r.MeetingStartsAt!.Value)))));
}
