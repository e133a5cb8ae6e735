using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.APIClient;

public sealed class WorkspacesAPI
{
    /// <summary>
    /// Sent as the limit on every paged request. Together with MaximumPages of 50, a full drain is
    /// capped at 5,000 items.
    /// </summary>
    public const int PageSize = 100;
    public const int MaximumPages = 50;

    public APIClient Api { get; }
    public Func<Task<string>> AccessToken { get; }

    public WorkspacesAPI(
        APIClient api,
        Func<Task<string>> accessToken,
        Func<string?, Task<string?>>? tokenAfterRejection = null)
    {
        Api = api;
        AccessToken = accessToken;
        // Recover once from a stale bearer instead of surfacing a false 401
        // when the token expires mid-request.
        if (tokenAfterRejection is not null)
            api.TokenAfterRejection = tokenAfterRejection;
    }

    /// <summary>
    /// The delegate is invoked on every call, so each request uses whatever token it returns at
    /// that moment. Nothing is cached here.
    /// </summary>
    private Task<string> AccessTokenAsync() => AccessToken();

    /// Drain every page of GET /workspaces. The server caps one page at
    /// 100, so a single request would silently drop workspaces past that
    /// mark; the menu needs the whole list to render. The number of pages
    /// is capped so a misbehaving server can't loop us.
    public Task<ValueList<Workspace>> ListWorkspacesAsync() =>
        ListAllAsync<Workspace>("/workspaces");

    public Task<ValueList<Room>> ListRoomsAsync(string workspaceId) =>
        ListAllAsync<Room>("/workspaces/" + workspaceId + "/rooms");

    public async Task<CallRatingResult> SaveCallRatingAsync(string clientKey, CallRatingBody body)
    {
        return await Api.Send<CallRatingResult>("PUT",
            "/call-ratings/" + clientKey, body, await AccessTokenAsync());
    }

    /// A user's device diagnostics, no audio. POST /feedback-reports, the
    /// one route whose body is multipart rather than JSON, so the bytes go
    /// through Api.UploadAsync.
    public async Task<FeedbackReportResult> SendReportAsync(
        FeedbackReportBody body, PreparedFile file)
    {
        var form = body.Form(file);
        var data = await Api.UploadAsync(
            "/feedback-reports", form.Body, form.ContentType,
            await AccessTokenAsync());
        return WireJson.Decode<FeedbackReportResult>(data, APIClient.JsonDecoder);
    }

    /// What pasting an address will produce, without producing it
    /// (POST /figma/links/resolve).
    public async Task<ResolvedFigmaLink> ResolveFigmaLinkAsync(string url)
    {
        return await Api.Send<ResolvedFigmaLink>("POST", "/figma/links/resolve",
            new ResolveFigmaLinkRequest(url), await AccessTokenAsync());
    }

    /// The workspaces this person has asked to join that are still open.
    /// GET /me/join-requests.
    public async Task<ValueList<MyJoinRequest>> MyJoinRequestsAsync()
    {
        return await Api.Send<ValueList<MyJoinRequest>>("GET",
            "/me/join-requests", null, await AccessToken());
    }

    /// How many people in a workspace are waiting to be let in.
    public async Task<JoinRequestCount> JoinRequestCountAsync(string workspaceId)
    {
        return await Api.Send<JoinRequestCount>("GET",
            JoinRequestsPath(workspaceId), null, await AccessToken());
    }

    /// <summary>
    /// Encoded as one path segment so a slash in the ID cannot change the route. The raw ID is used
    /// if encoding yields null.
    /// </summary>
    public static string JoinRequestsPath(string workspaceId) =>
        "/workspaces/" + (PercentEncoding.Encode(workspaceId, UrlCharacterSet.UrlPathSegmentAllowed) ?? workspaceId)
        + "/join-requests";

    /// POST /rooms/:id/messages/figma — a text message and one embed per
    /// link, in the given layout.
    public async Task<ChatMessage> PostFigmaLinksAsync(
        string roomId, IReadOnlyList<string> links, LinkLayout layout)
    {
        var wire = await Api.Send<ChatMessage.Wire>("POST",
            "/rooms/" + roomId + "/messages/figma",
            new PostFigmaLinksRequest(links.ToValueList(), layout),
            await AccessTokenAsync());
        return wire.Message;
    }

    /// POST /messages/:messageId/previews/:previewId/refresh — re-runs one
    /// card and returns the message with it replaced.
    public async Task<ChatMessage> RefreshLinkPreviewAsync(
        string messageId, string previewId)
    {
        var wire = await Api.Send<ChatMessage.Wire>("POST",
            $"/messages/{messageId}/previews/{previewId}/refresh",
            null, await AccessTokenAsync());
        return wire.Message;
    }

    /// POST /link-previews/:id/view-link — the same short-lived URL contract
    /// as a file asset, used to render the card's image in the client.
    public async Task<FileDownloadLink?> LinkPreviewViewLinkAsync(
        LiveKitGrant grant, string previewId)
    {
        // A guest grant goes to the guest code route with the guest's own token, so no access
        // token is fetched. Every grant-taking method below makes the same split.
        if (grant.GuestChat is { } guest)
            return await Api.Send<FileDownloadLink>("POST",
                $"/i/{guest.Code}/link-previews/{previewId}/view-link",
                null, guest.Token);
        return await Api.Send<FileDownloadLink>("POST",
            "/link-previews/" + previewId + "/view-link",
            null, await AccessTokenAsync());
    }

    /// One message by id, over the guest's code or the signed-in route.
    public async Task<ChatMessage> FetchMessageAsync(LiveKitGrant grant, string messageId)
    {
        ChatMessage.Wire wire;
        if (grant.GuestChat is { } guest)
        {
            wire = await Api.Send<ChatMessage.Wire>("GET",
                "/i/" + guest.Code + "/messages/" + messageId, null, guest.Token);
        }
        else
        {
            wire = await Api.Send<ChatMessage.Wire>("GET",
                "/rooms/" + grant.RoomId + "/messages/" + messageId,
                null, await AccessTokenAsync());
        }
        return wire.Message;
    }

    /// Uploads one file into the room's chat as a message of its own.
    public async Task<ChatMessage> UploadFileAsync(LiveKitGrant grant, PreparedFile file,
        Action<long, long> progress, CancellationToken cancellationToken = default)
    {
        // The whole file is read into memory before the upload starts. The token cancels the read
        // as well as the upload.
        var bytes = await File.ReadAllBytesAsync(file.Path, cancellationToken);
        var form = new MultipartFormData(null);
        form.AddFile("file", file.Name, file.MimeType, bytes);

        string bearer;
        string path;
        if (grant.GuestChat is { } guest)
        {
            path = "/i/" + guest.Code + "/files";
            bearer = guest.Token;
        }
        else
        {
            path = "/rooms/" + grant.RoomId + "/files";
            bearer = await AccessTokenAsync();
        }
        // Appended after the route is chosen, so both guest and signed-in uploads can ask for
        // image handling.
        if (file.AsImage)
            path += "?as=image";

        var data = await Api.UploadAsync(path, form.Body, form.ContentType, bearer,
            new UploadProgressDelegate(progress), cancellationToken);
        return WireJson.Decode<ChatMessage.Wire>(data, APIClient.JsonDecoder).Message;
    }

    /// Uploads a picture without posting it; the attachment is committed later.
    public async Task<ChatAttachment> StagePictureAsync(LiveKitGrant grant, PreparedFile file,
        Action<long, long> progress, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(file.Path, cancellationToken);
        var form = new MultipartFormData(null);
        form.AddFile("file", file.Name, file.MimeType, bytes);

        string bearer;
        string path;
        if (grant.GuestChat is { } guest)
        {
            path = "/i/" + guest.Code + "/files/staged";
            bearer = guest.Token;
        }
        else
        {
            path = "/rooms/" + grant.RoomId + "/files/staged";
            bearer = await AccessTokenAsync();
        }

        var data = await Api.UploadAsync(path, form.Body, form.ContentType, bearer,
            new UploadProgressDelegate(progress), cancellationToken);
        return WireJson.Decode<ChatAttachment>(data, APIClient.JsonDecoder);
    }

    /// Stages a PNG screenshot, optionally on behalf of another identity.
    public async Task<ChatAttachment> StageScreenshotAsync(LiveKitGrant grant, byte[] png,
        string fileName, string? forIdentity, CancellationToken cancellationToken = default)
    {
        var form = new MultipartFormData(null);
        form.AddFile("file", fileName, "image/png", png);
        // The identity is escaped as a data string so reserved characters stay inside the for
        // value. A null identity sends no query at all.
        var query = forIdentity == null ? "" : "?for=" + Uri.EscapeDataString(forIdentity);

        string bearer;
        string path;
        if (grant.GuestChat is { } guest)
        {
            path = "/i/" + guest.Code + "/files/staged" + query;
            bearer = guest.Token;
        }
        else
        {
            path = "/rooms/" + grant.RoomId + "/files/staged" + query;
            bearer = await AccessTokenAsync();
        }

        // Screenshots report no progress, so a delegate that does nothing is passed.
        var data = await Api.UploadAsync(path, form.Body, form.ContentType, bearer,
            new UploadProgressDelegate((_, _) => { }), cancellationToken);
        return WireJson.Decode<ChatAttachment>(data, APIClient.JsonDecoder);
    }

    /// Posts a staged screenshot as a message.
    public async Task<ChatMessage> CommitScreenshotAsync(LiveKitGrant grant, string fileId, string body)
    {
        ChatMessage.Wire wire;
        if (grant.GuestChat is { } guest)
        {
            wire = await Api.Send<ChatMessage.Wire>("POST",
                "/i/" + guest.Code + "/messages/screenshot",
                new CommitScreenshotRequest(fileId, body), guest.Token);
        }
        else
        {
            wire = await Api.Send<ChatMessage.Wire>("POST",
                "/rooms/" + grant.RoomId + "/messages/screenshot",
                new CommitScreenshotRequest(fileId, body), await AccessTokenAsync());
        }
        return wire.Message;
    }

    /// Posts several staged pictures as one gallery message.
    public async Task<ChatMessage> CommitGalleryAsync(LiveKitGrant grant, IReadOnlyList<string> fileIds)
    {
        ChatMessage.Wire wire;
        if (grant.GuestChat is { } guest)
        {
            wire = await Api.Send<ChatMessage.Wire>("POST",
                "/i/" + guest.Code + "/messages/gallery",
                new CommitGalleryRequest(fileIds.ToValueList()), guest.Token);
        }
        else
        {
            wire = await Api.Send<ChatMessage.Wire>("POST",
                "/rooms/" + grant.RoomId + "/messages/gallery",
                new CommitGalleryRequest(fileIds.ToValueList()), await AccessTokenAsync());
        }
        return wire.Message;
    }

    public async Task<FileDownloadLink> DownloadLinkAsync(LiveKitGrant grant, string fileId)
    {
        if (grant.GuestChat is { } guest)
            return await Api.Send<FileDownloadLink>("POST",
                $"/i/{guest.Code}/files/{fileId}/download-link", null, guest.Token);
        return await Api.Send<FileDownloadLink>("POST",
            "/files/" + fileId + "/download-link", null, await AccessTokenAsync());
    }

    public async Task<FileDownloadLink> ViewLinkAsync(LiveKitGrant grant, string fileId)
    {
        if (grant.GuestChat is { } guest)
            return await Api.Send<FileDownloadLink>("POST",
                $"/i/{guest.Code}/files/{fileId}/view-link", null, guest.Token);
        return await Api.Send<FileDownloadLink>("POST",
            "/files/" + fileId + "/view-link", null, await AccessTokenAsync());
    }

    /// A Google picker session, or null where the server has no such route.
    public async Task<GooglePickerSession?> GooglePickerSessionAsync()
    {
        try
        {
            // Only a 404 becomes null; every other failure propagates to the caller.
            return await Api.Send<GooglePickerSession>("POST",
                "/integrations/google/oauth/picker-session", null, await AccessTokenAsync());
        }
        catch (APIError e) when (e.Status == 404)
        {
            return null;
        }
    }

    public async Task<ScheduledMeeting> CreateScheduledMeetingAsync(
        string workspaceId, CreateScheduledMeetingRequest request)
    {
        return await Api.Send<ScheduledMeeting>("POST",
            "/workspaces/" + workspaceId + "/scheduled-meetings",
            request, await AccessTokenAsync());
    }

    public async Task<ScheduledMeeting> UpdateScheduledMeetingAsync(
        string id, UpdateScheduledMeetingRequest request)
    {
        return await Api.Send<ScheduledMeeting>("PATCH",
            "/scheduled-meetings/" + id, request, await AccessTokenAsync());
    }

    /// Error codes that mean someone else already settled the roster change.
    public static readonly IReadOnlySet<string> RosterSomeoneElseFirst =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "alreadyDecided", "noRosterChange",
        };

    /// POST /rooms/:id/roster-change, or the guest-code route for a guest.
    /// A decision that someone else already made is not an error.
    public async Task PressRosterChangeAsync(RosterChangePress outcome, LiveKitGrant grant)
    {
        string bearer;
        string path;
        if (grant.GuestChat is { } guest)
        {
            path = "/i/" + guest.Code + "/roster-change";
            bearer = guest.Token;
        }
        else
        {
            path = "/rooms/" + grant.RoomId + "/roster-change";
            bearer = await AccessTokenAsync();
        }
        try
        {
            // Only the two codes in RosterSomeoneElseFirst are swallowed, matched
            // case-sensitively. Any other APIError still propagates.
            await Api.SendReturningData("POST", path,
                new RosterChangeRequest(outcome), bearer, null);
        }
        catch (APIError e) when (e.Code is { } code && RosterSomeoneElseFirst.Contains(code))
        {
            // Already decided: several participants can have the prompt open, so
            // an answer for a change that already happened is expected.
        }
    }

    /// POST /rooms/:id/messages/meeting. A workspace meeting posted into the
    /// call's chat. There is no guest-code counterpart.
    public async Task<ChatMessage> PostMeetingCardAsync(string roomId, string meetingId)
    {
        var wire = await Api.Send<ChatMessage.Wire>("POST",
            "/rooms/" + roomId + "/messages/meeting",
            new PostMeetingCardRequest(meetingId),
            await AccessTokenAsync());
        return wire.Message;
    }

    /// GET …/meeting-cards/:id/ics, as the host's bearer or the guest's code.
    /// The bytes are an RFC 5545 calendar.
    public async Task<byte[]> MeetingCardIcsAsync(LiveKitGrant grant, string meetingId)
    {
        // The calendar bytes are returned as received, without decoding.
        return grant.GuestChat is { } guest
            ? await Api.SendReturningData("GET",
                $"/i/{guest.Code}/meeting-cards/{meetingId}/ics", null, guest.Token, null)
            : await Api.SendReturningData("GET",
                $"/rooms/{grant.RoomId}/meeting-cards/{meetingId}/ics",
                null, await AccessTokenAsync(), null);
    }

    public async Task<ScheduledMeeting> ScheduledMeetingAsync(string id)
    {
        return await Api.Send<ScheduledMeeting>("GET",
            "/scheduled-meetings/" + id, null, await AccessTokenAsync());
    }

    public async Task<ValueList<ScheduledMeeting>> ListScheduledMeetingsAsync(string workspaceId)
    {
        return await Api.Send<ValueList<ScheduledMeeting>>("GET",
            "/workspaces/" + workspaceId + "/scheduled-meetings",
            null, await AccessTokenAsync());
    }

    public async Task DeleteScheduledMeetingAsync(string id)
    {
        await Api.Send<EmptyResponse>("DELETE",
            "/scheduled-meetings/" + id, null, await AccessTokenAsync());
    }

    public async Task<LiveKitGrant> InstantRoomTokenAsync(string code, string displayName)
    {
        return await Api.Send<LiveKitGrant>("POST", "/i/" + code + "/livekit-token",
            new JoinInstantRoomRequest(displayName), await AccessTokenAsync());
    }

    public async Task<RecordingResult> SetRecordingAsync(bool recording, string roomId)
    {
        // Start and stop share one route shape, chosen by the flag.
        return await Api.Send<RecordingResult>("POST",
            "/rooms/" + roomId + "/recording/" + (recording ? "start" : "stop"),
            null, await AccessTokenAsync());
    }

    /// POST /rooms/:id/recording/consent, or the guest-code route for a guest.
    /// Returns the answer the server recorded.
    public async Task<RecordingConsentAnswer?> AnswerRecordingConsentAsync(
        RecordingConsentAnswer answer, RecordingConsentSource source, string locale, LiveKitGrant grant)
    {
        // The copy version is computed once from the grant's identity and sent unchanged on either
        // route.
        var request = new RecordingConsentRequest(answer, source, locale,
            RecordingConsentCopy.Version(grant.Identity));
        RecordingConsentResponse response;
        if (grant.GuestChat is { } guest)
        {
            response = await Api.Send<RecordingConsentResponse>("POST",
                "/i/" + guest.Code + "/recording/consent", request, guest.Token);
        }
        else
        {
            response = await Api.Send<RecordingConsentResponse>("POST",
                "/rooms/" + grant.RoomId + "/recording/consent", request, await AccessTokenAsync());
        }
        // The result is the answer the server returned, not the one passed in, and it can be null.
        return response.Answer;
    }

    /// POST /rooms/:id/lock. The one host control that goes through the API
    /// rather than the room's data channel.
    public async Task SetRoomLockAsync(string roomId, bool locked)
    {
        await Api.SendReturningData("POST",
            "/rooms/" + roomId + "/lock", new RoomLockRequest(locked), await AccessTokenAsync(), null);
    }

    /// DELETE /rooms/:id/participants/:identity. The call token, when known,
    /// rides a header so the removal is tied to one call.
    public async Task RemoveParticipantAsync(
        string roomId, string identity, string? callToken)
    {
        // Without a call token an empty header set is sent, rather than an X-Call-Token header
        // with no value.
        var headers = callToken is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>
              { ["X-Call-Token"] = callToken };
        await Api.SendReturningData("DELETE",
            "/rooms/" + PathSegment(roomId) + "/participants/" + PathSegment(identity),
            null, await AccessTokenAsync(), headers);
    }

    /// Mutes one person for everyone in the room.
    public async Task MuteForAllAsync(string roomId, string identity)
    {
        await Api.SendReturningData("POST",
            MuteForAllPath(roomId, identity), null, await AccessTokenAsync(), null);
    }

    /// Lifts a mute set with MuteForAllAsync.
    public async Task ClearMuteForAllAsync(string roomId, string identity)
    {
        await Api.SendReturningData("DELETE",
            MuteForAllPath(roomId, identity), null, await AccessTokenAsync(), null);
    }

    public static string MuteForAllPath(string roomId, string identity) =>
        $"/rooms/{PathSegment(roomId)}/participants/{PathSegment(identity)}/mute-for-all";

    /// <summary>
    /// Encodes for a single segment, so a slash in a room ID or identity stays inside one segment
    /// instead of adding a path level. If encoding yields null, the raw value is sent.
    /// </summary>
    private static string PathSegment(string value) =>
        PercentEncoding.Encode(value, UrlCharacterSet.UrlPathSegmentAllowed) ?? value;

    public async Task<KnockResult> KnockAsync(string roomId)
    {
        return await Api.Send<KnockResult>("POST",
            "/rooms/" + roomId + "/knock", null, await AccessTokenAsync());
    }

    /// POST /rooms/:id/knock/answer. The bearer-token counterpart of the
    /// guest-join route.
    public async Task AnswerKnockAsync(string roomId, string userId, bool approved)
    {
        await Api.SendReturningData("POST",
            AnswerKnockPath(roomId),
            new AnswerKnockRequest(userId, approved),
            await AccessTokenAsync(), null);
    }

    public static string AnswerKnockPath(string roomId) =>
        "/rooms/" + PathSegment(roomId) + "/knock/answer";

    public async Task<Room> CreateRoomAsync(string workspaceId, string name, string slug)
    {
        return await Api.Send<Room>("POST",
            "/workspaces/" + workspaceId + "/rooms",
            new CreateRoomRequest(name, slug, true), await AccessTokenAsync());
    }

    /// An unlisted room and its join link in one request: the server supplies
    /// the name and slug.
    public async Task<Room> CreateInstantRoomAsync(string workspaceId)
    {
        return await Api.Send<Room>("POST",
            "/workspaces/" + workspaceId + "/instant-rooms", null, await AccessTokenAsync());
    }

    public async Task<Workspace> CreateWorkspaceAsync(string name, string slug)
    {
        return await Api.Send<Workspace>("POST", "/workspaces",
            new CreateWorkspaceRequest(name, slug), await AccessTokenAsync());
    }

    /// POST /rooms/:id/files/import-google. The response is read line by line
    /// as newline-delimited JSON, so progress arrives as the file is copied
    /// rather than once the whole response has been read.
    public async Task<ChatMessage> ImportGoogleFileAsync(string roomId, string fileId,
        Action<long, long?> progress, CancellationToken cancellationToken = default)
    {
        var url = APIClient.Url("/rooms/" + roomId + "/files/import-google", Api.BaseUrl);
        // A path that does not form a URL fails with status 0 before any token is fetched.
        if (url is null) throw new APIError(0, "Malformed path");
        // The bearer is fetched once and kept so the retry can pass the exact rejected value to
        // RetryBearerAsync.
        var bearer = await AccessTokenAsync();

        var response = await SendImportAsync(url, fileId, bearer, cancellationToken);

        // A refused bearer is retried once with a refreshed one.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized &&
            await Api.RetryBearerAsync(401, bearer) is { } refreshed)
        {
            // The first response is disposed before it is replaced so its connection is released.
            // When RetryBearerAsync yields null, the 401 response is kept and fails at the status
            // check below.
            response.Dispose();
            response = await SendImportAsync(url, fileId, refreshed, cancellationToken);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // Any status outside 200–299 is decoded from the body, including a second 401 after
            // the retry, and nothing is streamed.
            if (status is < 200 or >= 300)
            {
                var errorBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                throw APIError.Decode(status, errorBody);
            }

            // Captured before any line is read so each progress callback is posted to the caller's
            // context. With no context, progress runs inline on the thread that is reading.
            var synchronisationContext = SynchronizationContext.Current;
            // An APIError from an error event passes through unchanged. A cancellation passes
            // through only when it came from the caller's token. Anything else, such as a dropped
            // stream or an HttpClient timeout, is wrapped as a transport error against BaseUrl.
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var lines = new StreamReader(stream, Encoding.UTF8);
                while (await lines.ReadLineAsync(cancellationToken) is { } line)
                {
                    var body = Encoding.UTF8.GetBytes(line);
                    GoogleImportEvent decoded;
                    // A line that fails to decode is skipped rather than ending the import.
                    try { decoded = WireJson.Decode<GoogleImportEvent>(body, APIClient.JsonDecoder); }
                    catch (JsonException) { continue; }

                    switch (decoded.Type)
                    {
                        case "progress":
                        {
                            // A progress event without loaded counts as 0 bytes. Total is passed
                            // through as null when it is absent, which is why the callback takes
                            // long?.
                            var loaded = decoded.Loaded ?? 0;
                            var total = decoded.Total;
                            if (synchronisationContext != null)
                                synchronisationContext.Post(_ => progress(loaded, total), null);
                            else
                                progress(loaded, total);
                            break;
                        }
                        case "done":
                            // A done event without a message is ignored and reading continues;
                            // only a message ends the import.
                            if (decoded.Message is { } done) return done.Message;
                            break;
                        case "error":
                            // The stream already began with a success status, so this event has no
                            // HTTP status of its own. 422 is used, with the line's bytes as the
                            // error body.
                            throw APIError.Decode(422, body);
                    }
                }
            }
            catch (APIError) { throw; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception e) { throw APIError.Transport(e, Api.BaseUrl); }
        }

        // Reached when the stream ends without a done event that carries a message, including when
        // the body is empty.
        throw new APIError(0,
            "The connection closed before the import finished");
    }

    private async Task<HttpResponseMessage> SendImportAsync(
        Uri url, string fileId, string bearer, CancellationToken cancellationToken)
    {
        // A new request message is built on every call because an HttpRequestMessage cannot be
        // sent twice, and the 401 retry relies on that. Disposing the request here when the method
        // returns leaves the returned response open; the caller owns it.
        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("Accept", "application/x-ndjson, application/json");
        // Api.Send is bypassed here, so the client header and the bearer are added by hand.
        request.Headers.TryAddWithoutValidation("X-Taltenor-Client", APIClient.ClientHeaderValue);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        // The body is the JSON object with a single fileId key, encoded here because this route
        // does not go through Api.Send.
        request.Content =
            new ByteArrayContent(WireJson.Encode(new Dictionary<string, string> { ["fileId"] = fileId }));
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");

        try
        {
            // Only an HttpClient accepts an HttpCompletionOption. ResponseHeadersRead returns once
            // the headers arrive, so progress lines can be read while the body is still streaming.
            // HttpClient's default would buffer the whole body first, and progress would then
            // arrive only at the end. Any other Session takes the plain SendAsync overload.
            return Api.Session is HttpClient http
                ? await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                : await Api.Session.SendAsync(request, cancellationToken);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception e) { throw APIError.Transport(e, Api.BaseUrl); }
    }

    public async Task<User> UpdateProfileAsync(string name)
    {
        return await Api.Send<User>("PATCH", "/me",
            new ProfileRequest(name), await AccessTokenAsync());
    }

    /// PUT /me/avatar.
    public async Task<User> SetAvatarAsync(string dataUrl)
    {
        return await Api.Send<User>("PUT", "/me/avatar",
            new AvatarRequest(dataUrl), await AccessTokenAsync());
    }

    public async Task RemoveAvatarAsync()
    {
        await Api.SendReturningData("DELETE", "/me/avatar", null, await AccessTokenAsync(), null);
    }

    /// GET /workspaces/:id, the same payload as the by-slug route but
    /// addressed by ID.
    public async Task<WorkspaceDetail> WorkspaceDetailAsync(string id)
    {
        return await Api.Send<WorkspaceDetail>("GET",
            "/workspaces/" + id, null, await AccessTokenAsync());
    }

    public async Task<Room> UpdateRoomAsync(
        string id, string? name = null, string? slug = null, bool? pinned = null)
    {
        return await Api.Send<Room>("PATCH", "/rooms/" + id,
            new UpdateRoomRequest(name, slug, pinned),
            await AccessTokenAsync());
    }

    public async Task DeleteRoomAsync(string id)
    {
        await Api.SendReturningData("DELETE", "/rooms/" + id,
            null, await AccessTokenAsync(), null);
    }

    public async Task<Workspace> WorkspaceAsync(string slug)
    {
        return await Api.Send<Workspace>("GET",
            "/workspaces/by-slug/" + Escaped(slug), null, await AccessTokenAsync());
    }

    /// Walks the pages by cursor until the server returns none, up to
    /// MaximumPages.
    private async Task<ValueList<TItem>> ListAllAsync<TItem>(string path)
    {
        var items = new List<TItem>();
        string? cursor = null;
        var page = 0;
        // The loop makes at most MaximumPages requests. Past 50 pages of 100, the items gathered
        // so far are returned as if the list had ended, with no signal that more exist.
        while (page < MaximumPages)
        {
            var query = "limit=" + PageSize;
            // The cursor is encoded as a query value so an & or = inside it cannot split the
            // query.
            if (cursor is not null && PercentEncoding.Encode(cursor, UrlCharacterSet.UrlQueryValueAllowed) is { } escaped)
                query += "&cursor=" + escaped;
            // The token is requested again for every page, so a token refreshed partway through
            // the drain is picked up.
            var result = await Api.Send<Paginated<TItem>>("GET", path + "?" + query, null, await AccessTokenAsync());
            items.AddRange(result.Items);
            // A missing next cursor is the only normal end. A page with no items but with a cursor
            // still leads to another request.
            if (result.NextCursor is not { } next)
                return new ValueList<TItem>(items);
            cursor = next;
            page++;
        }
        return new ValueList<TItem>(items);
    }

    /// Every member of a workspace, page by page.
    public async Task<ValueList<WorkspaceMemberSummary>> ListMembersAsync(string workspaceId)
    {
        var items = new List<WorkspaceMemberSummary>();
        string? cursor = null;
        // Same drain and the same 5,000-item ceiling as ListAllAsync, for the members route.
        for (var page = 0; page < MaximumPages; page++)
        {
            var query = "limit=" + PageSize;
            if (cursor is not null && PercentEncoding.Encode(cursor, UrlCharacterSet.UrlQueryValueAllowed) is { } escaped)
                query += "&cursor=" + escaped;
            var result = await Api.Send<Paginated<WorkspaceMemberSummary>>("GET",
                "/workspaces/" + workspaceId + "/members?" + query, null, await AccessTokenAsync());
            items.AddRange(result.Items);
            if (result.NextCursor is not { } next)
                return items.ToValueList();
            cursor = next;
        }
        return items.ToValueList();
    }

    public async Task<LiveKitGrant> LivekitTokenAsync(string roomId)
    {
        return await Api.Send<LiveKitGrant>("POST",
            "/rooms/" + roomId + "/livekit-token", null, await AccessTokenAsync());
    }

    public async Task<Room> RoomAsync(string workspaceSlug, string roomSlug)
    {
        return await Api.Send<Room>("GET",
            "/workspaces/by-slug/" + Escaped(workspaceSlug)
            + "/rooms/by-slug/" + Escaped(roomSlug), null, await AccessTokenAsync());
    }

    /// GET /rooms/:id, the same payload the by-slug route returns, addressed
    /// by the room's ID.
    public async Task<Room> RoomAsync(string id)
    {
        return await Api.Send<Room>("GET",
            "/rooms/" + Escaped(id), null, await AccessTokenAsync());
    }

    /// RFC 3986's path characters; the segment itself when it cannot be encoded.
    private static string Escaped(string segment) =>
        PercentEncoding.Encode(segment, UrlCharacterSet.UrlPathAllowed) ?? segment;

    public async Task<ChatMessage> SendMessageAsync(string roomId, string body)
    {
        var wire = await Api.Send<ChatMessage.Wire>(
            "POST", "/rooms/" + roomId + "/messages",
            new SendMessageRequest(body), await AccessTokenAsync());
        return wire.Message;
    }

    /// A guest's counterpart, over the guest grant's credential and identity.
    public async Task<ChatMessage> SendMessageAsync(LiveKitGrant grant, string body)
    {
        // A grant without guest chat falls back to the signed-in route for the grant's room ID.
        if (grant.GuestChat is not { } guest)
            return await SendMessageAsync(grant.RoomId, body);

        var wire = await Api.Send<ChatMessage.Wire>(
            "POST", "/i/" + guest.Code + "/messages",
            new SendMessageRequest(body), guest.Token);
        return wire.Message;
    }

    /// Files that can be attached in the room, filtered by the server and
    /// paged by cursor.
    public async Task<Paginated<AttachableFile>> AttachableFilesAsync(
        string roomId, string? query, string? cursor)
    {
        var parameters = new List<string>();
        var needle = SwiftText.TrimmingWhitespacesAndNewlines(query);
        // A query that is empty after trimming whitespace and newlines is left out. With no
        // parameters at all, the path carries no '?'.
        if (needle.Length > 0) parameters.Add("q=" + QueryItem(needle));
        // QueryItem encodes &, = and #, so search text or a cursor containing them cannot start a
        // new parameter or a fragment.
        if (cursor is not null) parameters.Add("cursor=" + QueryItem(cursor));
        var path = "/rooms/" + roomId + "/attachable-files"
                 + (parameters.Count == 0 ? "" : "?" + string.Join("&", parameters));
        return await Api.Send<Paginated<AttachableFile>>(
            "GET", path, null, await AccessTokenAsync());
    }

    /// A search is free text as typed, so only the separators that would
    /// reshape the query string are encoded.
    private static string QueryItem(string value) =>
        PercentEncoding.Encode(value, UrlCharacterSet.UrlQueryAllowed.Removing("&=#")) ?? value;

    public async Task<ValueList<ChatMessage>> AttachFilesAsync(
        string roomId, IReadOnlyList<string> fileIds)
    {
        var wire = await Api.Send<ValueList<ChatMessage.Wire>>(
            "POST", "/rooms/" + roomId + "/files/attach",
            new AttachFilesRequest(fileIds.ToValueList()), await AccessTokenAsync());
        // Each wire wrapper is unwrapped to its message, keeping the server's order.
        return wire.Select(w => w.Message).ToValueList();
    }

    /// A room's message history page.
    public async Task<ValueList<ChatMessage>> ListMessagesAsync(string roomId, int limit = 50)
    {
        // limit is an int and goes into the query unencoded. The body is decoded through
        // ChatMessage.DecodeHistory rather than Api.Send's decoder.
        var data = await Api.SendReturningData("GET",
            $"/rooms/{roomId}/messages?limit={limit}", null, await AccessTokenAsync(), null);
        return ChatMessage.DecodeHistory(data).Select(wire => wire.Message).ToValueList();
    }

    /// GET /i/:code/messages, over the grant the guest was issued; the
    /// signed-in route otherwise.
    public async Task<ValueList<ChatMessage>> ListMessagesAsync(LiveKitGrant grant, int limit = 50)
    {
        if (grant.GuestChat is not { } guest)
            return await ListMessagesAsync(grant.RoomId, limit);

        var data = await Api.SendReturningData("GET",
            $"/i/{guest.Code}/messages?limit={limit}", null, guest.Token, null);
        return ChatMessage.DecodeHistory(data).Select(wire => wire.Message).ToValueList();
    }

    /// Starts one countdown for everyone in the call, over the room's or the
    /// guest's events route.
    public async Task StartRoomTimerAsync(int durationMs, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        await Api.SendReturningData("POST", basePath + "/timers",
            new StartTimerRequest(durationMs), bearer, null);
    }

    /// Stop, reset or continue a running timer.
    public async Task ControlRoomTimerAsync(string timerId, TimerControl control, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        // EventPathSegment removes '/' from the path set, so a timer ID stays a single segment
        // ahead of the control component.
        await Api.SendReturningData("POST",
            $"{basePath}/timers/{EventPathSegment(timerId)}/{TimerControlPath.PathComponent(control)}",
            null, bearer, null);
    }

    /// Starts a poll: a question and a choice of answers for everyone in the call.
    public async Task StartRoomPollAsync(
        string question, IReadOnlyList<string> answers, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        await Api.SendReturningData("POST",
            basePath + "/polls", new StartPollRequest(question, answers.ToValueList()),
            bearer, null);
    }

    /// One choice by its position in the list the poll was started with.
    public async Task<int> VoteInRoomPollAsync(string pollId, int answer, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        var response = await Api.Send<PollVoteResponse>("POST",
            basePath + "/polls/" + EventPathSegment(pollId) + "/votes",
            new VoteRequest(answer), bearer);
        return response.Answer;
    }

    /// The person's own vote, or null where they have not voted.
    public async Task<int?> MyRoomPollVoteAsync(string pollId, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        var response = await Api.Send<PollMineResponse>("GET",
            basePath + "/polls/" + EventPathSegment(pollId) + "/votes/mine",
            null, bearer);
        return response.Answer;
    }

    public async Task CloseRoomPollAsync(string pollId, LiveKitGrant grant)
    {
        var (basePath, bearer) = await EventsRouteAsync(grant);
        await Api.SendReturningData("POST",
            basePath + "/polls/" + EventPathSegment(pollId) + "/close",
            null, bearer, null);
    }

    /// One path segment, encoded rather than templating an identifier into
    /// the path raw.
    private static string EventPathSegment(string id) =>
        PercentEncoding.Encode(id, UrlCharacterSet.UrlPathAllowed.Removing("/")) ?? id;

    /// <summary>
    /// Picks the events base path and bearer in one place, so every timer and poll call shares the
    /// same guest or signed-in split.
    /// </summary>
    private async Task<(string BasePath, string Bearer)> EventsRouteAsync(LiveKitGrant grant)
    {
        if (grant.GuestChat is { } guest)
            return ("/i/" + guest.Code + "/events", guest.Token);
        return ("/rooms/" + grant.RoomId + "/events", await AccessTokenAsync());
    }

    /// A calendar date as `yyyy-MM-dd`.
    public static string MeetingDate(DateTimeOffset date) =>
        IsoDate.Format(date);
}
