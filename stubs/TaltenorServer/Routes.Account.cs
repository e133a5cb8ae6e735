// Stands in for the Taltenor server: sign-in, token refresh and rotation, the browser handoff, sign-out and the profile.
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public static readonly TimeSpan HandoffLifetime = TimeSpan.FromMinutes(2);
    private const int MaxFailedLogins = 5;

    private void MapAccount(RouteGroupBuilder api)
    {
        api.MapPost("/auth/login", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            var email = Str(body, "email") ?? "";
            var password = Str(body, "password") ?? "";
            using (State.Gate.EnterScope())
            {
                var user = State.UserByEmail(email);
                if (user is not null)
                {
                    user.FailedLogins.RemoveAll(at => at < State.Now - TimeSpan.FromMinutes(15));
                    if (user.FailedLogins.Count >= MaxFailedLogins)
                        throw new Refusal(429, "Too many sign-in attempts. Try again in a few minutes.", "rateLimited");
                }
                if (user is null || user.Password != password)
                {
                    user?.FailedLogins.Add(State.Now);
                    throw new Refusal(401, "Invalid email or password.", "invalidCredentials");
                }
                user.FailedLogins.Clear();
                return Json(AuthResponse(c, user, MintPair(user)));
            }
        });

        // The web site, signed in, asks for a one-use ticket it hands to the desktop app in a deep link.
        api.MapPost("/auth/desktop-handoff", (HttpContext c) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var ticket = Ids.Opaque();
                var expires = State.Now + HandoffLifetime;
                State.HandoffTickets[ticket] = (user.Id, expires);
                return Json(new JsonObject { ["ticket"] = ticket, ["expiresAt"] = Iso(expires) });
            }
        });

        api.MapPost("/auth/desktop-handoff/redeem", async (HttpContext c) =>
        {
            var ticket = Str(await BodyAsync(c), "ticket") ?? "";
            using (State.Gate.EnterScope())
            {
                if (!State.HandoffTickets.Remove(ticket, out var t) || t.Expires <= State.Now || !State.Users.TryGetValue(t.UserId, out var user))
                    throw new Refusal(401, "This sign-in link has expired. Sign in again from the browser.", "handoffExpired");
                return Json(AuthResponse(c, user, MintPair(user)));
            }
        });

        // Each refresh token works once: using it rotates the pair; using a spent one ends the whole session.
        api.MapPost("/auth/refresh", async (HttpContext c) =>
        {
            var token = Str(await BodyAsync(c), "refreshToken") ?? "";
            using (State.Gate.EnterScope())
            {
                if (!State.RefreshTokens.TryGetValue(token, out var record) || State.RevokedFamilies.Contains(record.Family))
                    throw new Refusal(401, "Your session has ended. Sign in again.", "invalidRefreshToken");
                if (record.Used)
                {
                    State.RevokedFamilies.Add(record.Family);
                    throw new Refusal(401, "Your session has ended. Sign in again.", "refreshTokenReused");
                }
                record.Used = true;
                var (access, refresh) = MintPair(State.Users[record.UserId], record.Family);
                return Json(new JsonObject { ["accessToken"] = access, ["refreshToken"] = refresh });
            }
        });

        api.MapPost("/auth/logout", async (HttpContext c) =>
        {
            var token = Str(await BodyAsync(c), "refreshToken") ?? "";
            using (State.Gate.EnterScope())
                if (State.RefreshTokens.TryGetValue(token, out var record)) State.RevokedFamilies.Add(record.Family);
            return Results.NoContent();
        });

        // The screen shares the caller may keep publishing after a reconnect: those it publishes now.
        api.MapGet("/me/publishing-tickets", (HttpContext c) =>
        {
            string id;
            using (State.Gate.EnterScope()) id = Caller(c).Id;
            return Json(new JsonArray([.. LiveKit.ScreenShares(id).Select(sid => (JsonNode?)sid)]));
        });

        api.MapGet("/me", (HttpContext c) =>
        {
            using (State.Gate.EnterScope()) return Json(User(c, Caller(c)));
        });

        api.MapPatch("/me", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                if (body.ContainsKey("name"))
                {
                    var name = Str(body, "name")?.Trim() ?? "";
                    if (name.Length is 0 or > 80) throw new Refusal(400, "A name has 1 to 80 characters.", "invalidName");
                    user.Name = name;
                }
                return Json(User(c, user));
            }
        });

        api.MapPut("/me/avatar", async (HttpContext c) =>
        {
            var dataUrl = Str(await BodyAsync(c), "dataUrl") ?? "";
            if (dataUrl.Length > 1_400_000) throw new Refusal(413, "The picture is too large.", "image_refused");
            var match = System.Text.RegularExpressions.Regex.Match(dataUrl, "^data:image/(png|jpeg|webp);base64,(.+)$");
            byte[] bytes;
            try { bytes = match.Success ? Convert.FromBase64String(match.Groups[2].Value) : throw new FormatException(); }
            catch (FormatException) { throw new Refusal(422, "This picture can't be used.", "image_refused"); }
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var key = $"avatars/{user.Id}-{Ids.Code(6)}.{(match.Groups[1].Value == "jpeg" ? "jpg" : match.Groups[1].Value)}";
                State.Media[key] = bytes;
                user.AvatarKey = key;
                return Json(User(c, user));
            }
        });

        api.MapDelete("/me/avatar", (HttpContext c) =>
        {
            using (State.Gate.EnterScope()) Caller(c).AvatarKey = null;
            return Results.NoContent();
        });

        api.MapGet("/me/join-requests", (HttpContext c) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                var rows = State.Workspaces.Values
                    .SelectMany(w => w.JoinRequests.Where(r => r.UserId == user.Id).Select(r => (JsonNode)Obj(
                        ("workspaceId", w.Id), ("workspaceName", w.Name), ("plan", w.Plan), ("createdAt", Iso(r.At)))))
                    .ToArray();
                return Json(new JsonArray(rows));
            }
        });
    }

    private static JsonObject AuthResponse(HttpContext c, UserRecord user, (string Access, string Refresh) pair) => new()
    {
        ["accessToken"] = pair.Access, ["refreshToken"] = pair.Refresh, ["user"] = User(c, user),
    };
}
