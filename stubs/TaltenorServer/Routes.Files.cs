// Stands in for the Taltenor server: uploads, staged files, short-lived file links, workspace files, Google import.
using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;
using static Taltenor.StandIn.Server.Wire;

namespace Taltenor.StandIn.Server;

public sealed partial class StandInServer
{
    public static readonly TimeSpan DownloadLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ViewLifetime = TimeSpan.FromMinutes(30);
    private static readonly string[] RefusedTypes = ["application/x-msdownload", "application/x-msi", "application/x-sh", "application/x-dosexec"];
    private static readonly string[] RefusedExtensions = [".exe", ".msi", ".bat", ".cmd", ".scr", ".ps1", ".dll"];

    private void MapFiles(RouteGroupBuilder api)
    {
        foreach (var (prefix, actorFor) in RoomScopes())
        {
            api.MapPost(prefix + "/files", async (HttpContext c, string key) =>
            {
                var actor = Who(c, key, actorFor);
                var file = await UploadAsync(c, actor, c.Request.Query["as"] == "image");
                return await PostAsync(c, actor, m => m.FileIds.Add(file.Id));
            });
            api.MapPost(prefix + "/files/staged", async (HttpContext c, string key) =>
            {
                var actor = Who(c, key, actorFor);
                var file = await UploadAsync(c, actor, false);
                file.ForIdentity = c.Request.Query["for"].FirstOrDefault() ?? actor.Identity;
                return Json(Attachment(file));
            });
            var filesPrefix = prefix == "/i/{key}" ? "/i/{key}/files" : "/files";
            foreach (var (kind, lifetime) in new[] { ("download-link", DownloadLifetime), ("view-link", ViewLifetime) })
                api.MapPost(filesPrefix + "/{fileId}/" + kind, (HttpContext c, string fileId) =>
                {
                    using (State.Gate.EnterScope())
                    {
                        if (!State.Files.TryGetValue(fileId, out var file)) throw new Refusal(404, "File not found.", "notFound");
                        if (prefix == "/i/{key}") { if (CodeActor(c, (string)c.Request.RouteValues["key"]!).Room.Id != file.RoomId) throw new Refusal(404, "File not found.", "notFound"); }
                        else MemberWorkspace(file.WorkspaceId, Caller(c), out _);
                        return Json(FileLink(c, "file:" + file.Id, lifetime));
                    }
                });
        }

        api.MapGet("/rooms/{id}/attachable-files", (HttpContext c, string id) =>
        {
            using (State.Gate.EnterScope())
            {
                var actor = MemberActor(c, id);
                var q = c.Request.Query["q"].FirstOrDefault()?.Trim() ?? "";
                var files = State.Files.Values
                    .Where(f => f.WorkspaceId == actor.Workspace.Id && f.Committed && f.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.CreatedAt).ToList();
                return Json(Page(c, files, f => Obj(("id", f.Id), ("name", f.Name), ("mimeType", f.MimeType),
                    ("sizeBytes", f.Bytes.LongLength), ("createdAt", Iso(f.CreatedAt)), ("source", f.Source))));
            }
        });

        api.MapPost("/rooms/{id}/files/attach", async (HttpContext c, string id) =>
        {
            var ids = Strings(await BodyAsync(c), "fileIds");
            if (ids.Count is 0 or > 10) throw new Refusal(400, "Attach 1 to 10 files.");
            var actor = Who(c, id, (cc, k) => MemberActor(cc, k));
            var posted = new JsonArray();
            foreach (var fileId in ids)
            {
                FileRecord copy;
                using (State.Gate.EnterScope())
                {
                    if (!State.Files.TryGetValue(fileId, out var f) || f.WorkspaceId != actor.Workspace.Id || !f.Committed)
                        throw new Refusal(404, "File not found.", "notFound");
                    copy = new FileRecord { WorkspaceId = f.WorkspaceId, RoomId = actor.Room.Id, Name = f.Name, MimeType = f.MimeType, Bytes = f.Bytes, Source = f.Source, CreatedAt = State.Now };
                    State.Files[copy.Id] = copy;
                }
                await PostAsync(c, actor, m => m.FileIds.Add(copy.Id));
                using (State.Gate.EnterScope()) posted.Add(Message(c, actor.Room.Messages[^1]));
            }
            return Json(posted);
        });

        api.MapPost("/integrations/google/oauth/picker-session", (HttpContext c) =>
        {
            using (State.Gate.EnterScope())
            {
                var user = Caller(c);
                if (!State.Integrations.Contains("google") || !user.Connected.Contains("google")) throw new Refusal(404, "Google Drive is not offered.", "notConfigured");
                return Json(new JsonObject
                {
                    ["accessToken"] = Ids.Opaque(), ["expiresAt"] = Iso(State.Now.AddHours(1)), ["apiKey"] = "standin-api-key", ["appId"] = "standin",
                });
            }
        });

        // NDJSON: progress lines, then done with the message, or an error line the client reads as a 422.
        api.MapPost("/rooms/{id}/files/import-google", async (HttpContext c, string id) =>
        {
            var fileId = Str(await BodyAsync(c), "fileId") ?? "";
            var actor = Who(c, id, (cc, k) => MemberActor(cc, k));
            c.Response.ContentType = "application/x-ndjson";
            async Task Line(JsonObject o) { await c.Response.WriteAsync(o.ToJsonString() + "\n"); await c.Response.Body.FlushAsync(); }
            if (!actor.User!.Connected.Contains("google")) { await Line(new JsonObject { ["type"] = "error", ["code"] = "google_reconnect" }); return; }
            // The stand-in has no Drive: the exported document is the file's id as plain text.
            var bytes = Encoding.UTF8.GetBytes($"Google document {fileId}\n");
            await Line(new JsonObject { ["type"] = "progress", ["loaded"] = 0, ["total"] = bytes.Length });
            FileRecord file;
            using (State.Gate.EnterScope())
            {
                file = new FileRecord { WorkspaceId = actor.Workspace.Id, RoomId = actor.Room.Id, Name = fileId + ".txt", MimeType = "text/plain", Bytes = bytes, Source = "drive", CreatedAt = State.Now };
                State.Files[file.Id] = file;
            }
            await Line(new JsonObject { ["type"] = "progress", ["loaded"] = bytes.Length, ["total"] = bytes.Length });
            await PostAsync(c, actor, m => m.FileIds.Add(file.Id));
            JsonObject done;
            using (State.Gate.EnterScope()) done = Message(c, actor.Room.Messages[^1]);
            await Line(new JsonObject { ["type"] = "done", ["message"] = done });
        });
    }

    private void MapFileLinks(WebApplication app)
    {
        app.MapGet("/dl/{token}", (string token) =>
        {
            using (State.Gate.EnterScope())
            {
                var subject = (string?)Tokens.Verify(token, State.Now)?["sub"];
                if (subject?.StartsWith("file:") == true && State.Files.TryGetValue(subject[5..], out var file))
                    return Results.Bytes(file.Bytes, file.MimeType, file.Name);
                if (subject?.StartsWith("preview:") == true)
                    return Results.Bytes(Png(1, 1), "image/png");
                return Results.NotFound();
            }
        });
    }

    private JsonObject FileLink(HttpContext c, string subject, TimeSpan lifetime)
    {
        var expires = State.Now + lifetime;
        var token = Tokens.Sign(new JsonObject { ["sub"] = subject, ["kind"] = "file", ["exp"] = expires.ToUnixTimeSeconds() });
        return new JsonObject { ["url"] = $"{Origin(c)}/dl/{token}", ["expiresAt"] = Iso(expires) };
    }

    private FileRecord Staged(Actor actor, string? fileId)
    {
        using (State.Gate.EnterScope())
            return fileId is not null && State.Files.TryGetValue(fileId, out var f) && f.RoomId == actor.Room.Id && !f.Committed
                ? f : throw new Refusal(404, "File not found.", "notFound");
    }

    /// <summary>Reads the multipart part <c>file</c>, checked against the upload limit, refused types and the plan's storage.</summary>
    private async Task<FileRecord> UploadAsync(HttpContext c, Actor actor, bool asImage)
    {
        if (!c.Request.HasFormContentType) throw new Refusal(400, "Send the file as multipart form data.");
        var form = await c.Request.ReadFormAsync();
        var part = form.Files["file"] ?? throw new Refusal(400, "The file part is missing.");
        var mime = string.IsNullOrEmpty(part.ContentType) ? "application/octet-stream" : part.ContentType;
        if (part.Length > Plans.MaxUploadBytes)
            throw new Refusal(413, "The file is larger than 25 MB.", "file_too_large", new JsonObject { ["quota"] = new JsonObject { ["limitBytes"] = Plans.MaxUploadBytes } });
        if (RefusedTypes.Contains(mime) || RefusedExtensions.Contains(Path.GetExtension(part.FileName).ToLowerInvariant()))
            throw new Refusal(415, "This type of file can't be shared.", "file_type_refused");
        if (asImage && !mime.StartsWith("image/")) throw new Refusal(422, "This isn't a picture.", "image_refused");
        using var buffer = new MemoryStream();
        await part.CopyToAsync(buffer);
        using (State.Gate.EnterScope())
        {
            var used = State.Files.Values.Where(f => f.WorkspaceId == actor.Workspace.Id).Sum(f => f.Bytes.LongLength);
            var limit = Plans.StorageBytes(actor.Workspace.Plan);
            if (used + buffer.Length > limit)
                throw new Refusal(413, "The workspace's storage is full.", "storage_full",
                    new JsonObject { ["quota"] = new JsonObject { ["usedBytes"] = used, ["limitBytes"] = limit } });
            var file = new FileRecord
            {
                WorkspaceId = actor.Workspace.Id, RoomId = actor.Room.Id, Name = Path.GetFileName(part.FileName), MimeType = mime,
                Bytes = buffer.ToArray(), CreatedAt = State.Now,
            };
            State.Files[file.Id] = file;
            return file;
        }
    }

    private static JsonObject Attachment(FileRecord f)
    {
        var size = PngSize(f.Bytes);
        return Obj(("id", f.Id), ("name", f.Name), ("mimeType", f.MimeType), ("sizeBytes", f.Bytes.LongLength),
            ("image", size is { } s ? new JsonObject { ["width"] = s.Width, ["height"] = s.Height } : null));
    }

    private static (int Width, int Height)? PngSize(byte[] b) =>
        b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G'
            ? (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20))) : null;

    /// <summary>A plain grey PNG of the size given.</summary>
    public static byte[] Png(int width, int height)
    {
        static void Chunk(MemoryStream s, string type, byte[] data)
        {
            var len = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(len, data.Length); s.Write(len);
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(); s.Write(body);
            var crc = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body)); s.Write(crc);
        }
        static uint Crc32(byte[] data)
        {
            var c = 0xFFFFFFFFu;
            foreach (var b in data) { c ^= b; for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
            return ~c;
        }
        var ihdr = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; ihdr[9] = 0;
        var raw = new MemoryStream();
        for (var y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(Enumerable.Repeat((byte)128, width).ToArray()); }
        var idat = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionLevel.Optimal, true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }
}
