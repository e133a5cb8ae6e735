/*
 * Integration tests for chat inside a call between two clients created by
 * CallParts.AnaAndBenInAcmeAsync. They cover typing, messages with unread toasts and history, file
 * and image uploads with progress, downloads, meeting cards with an .ics export, Google picks
 * returned through a browser flow, and Figma link previews whose quick refresh is refused. Each
 * test acts on one client through OnUiAsync and polls the other with AppParts.EventuallyAsync.
 * ConnectAsync completes an OAuth authorize URL with a plain HTTP request, and TempFile writes
 * bytes into a new folder under the temp path.
 */
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows;
using Taltenor.StandIn.Server;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>The chat's jobs in a call: Ana and Ben in a room of their own in Acme.</summary>
public class ChatCallJobsTests
{
    // The browser that follows an OAuth authorize page to its end.
    private static async Task ConnectAsync(Uri authorizeUrl)
    {
        // HttpClient follows redirects by default, so one GET goes through the whole redirect
        // chain. A final status that is not a success throws.
        using var browser = new System.Net.Http.HttpClient();
        (await browser.GetAsync(authorizeUrl)).EnsureSuccessStatusCode();
    }

    private static string TempFile(string name, byte[] bytes)
    {
        // Each call gets a new GUID-named folder, so files with the same name from different calls
        // never collide. TempFile does not delete the folders.
        var folder = Path.Combine(Path.GetTempPath(), "taltenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task A_message_reaches_the_other_side_toasts_there_and_is_in_the_history_of_who_joins_later()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Chat");
        await using var _a = ana;
        await using var _b = ben;
        var toasts = new List<NotificationContent>();
        // The handler builds each unread message's toast the same way NotificationCentre would,
        // with someone as the fallback author name, and records it.
        ben.Call.OnChatUnread = message => toasts.Add(NotificationCentre.ChatMessage(
            message, ben.Call.AuthorName(message, "someone"), "Chat", NotificationCentre.ChatPreview(message, new Localization(AppLanguage.En))));

        await ana.OnUiAsync(() => ana.Call.NoteLocalTyping());
        // Typing is keyed by user id, so Ben's typing map must gain Ana's user id.
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Typing.ContainsKey(ana.App.Session.User!.Id));

        // The overlong message is sent first and must leave nothing behind, because the next
        // assertion expects exactly one message.
        await ana.OnUiAsync(() => ana.Call.SendMessageAsync(new string('x', SendMessageRequest.MaximumLength + 1))); // the server refuses it too
        await ana.OnUiAsync(() => ana.Call.SendMessageAsync("  hello Ben  "));
        // The body is stored trimmed of its surrounding spaces.
        Assert.Equal("hello Ben", ana.Call.Chat.Messages.Single().Body);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Count == 1 && toasts.Count == 1);
        Assert.Equal(1, ben.Call.Chat.UnreadCount);
        Assert.Equal(("hello Ben", "Ana Ortiz"), (toasts[0].Body, toasts[0].Subtitle));

        // The local chat is cleared after leaving, so the message Ben sees on rejoining must come
        // from the server's history.
        await ben.LeaveAsync();
        ben.Call.Chat.Clear();
        Assert.True(await ben.JoinAsync(ana.Call.RoomId!));
        Assert.Equal("hello Ben", ben.Call.Chat.Messages.Single().Body);
    }

    [Fact]
    public async Task Files_upload_with_progress_pictures_go_as_one_gallery_and_both_view_download_and_attach_again()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Chat");
        await using var _a = ana;
        await using var _b = ben;
        var big = TempFile("big.bin", []);
        // The file is created empty and then extended to one byte over 25 MiB, which is 26,214,401
        // bytes, without writing any data.
        using (var stream = File.OpenWrite(big)) stream.SetLength(25L * 1024 * 1024 + 1);
        var notes = TempFile("notes.txt", System.Text.Encoding.UTF8.GetBytes("the plan"));
        var sent = new List<long>();
        // The handler records each Sent byte count seen while a row is Uploading. The list is
        // locked both when it is written and when it is read.
        ana.Call.Uploads.PropertyChanged += (_, _) =>
        {
            foreach (var row in ana.Call.Uploads.Uploads)
                if (row.State is FileUploadCoordinator.PendingUpload.UploadState.Uploading { Sent: var bytes }) lock (sent) sent.Add(bytes);
        };

        // Both files are shared at once. The oversize file fails at once with TooLarge, while the
        // text file uploads and reaches Ben.
        await ana.OnUiAsync(() => ana.Call.ShareFiles([big, notes]));
        var refused = ana.Call.Uploads.Uploads.First(row => row.File.Name == "big.bin");
        Assert.IsType<UploadFailure.TooLarge>(Assert.IsType<FileUploadCoordinator.PendingUpload.UploadState.Failed>(refused.State).Failure);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Attachment?.Name == "notes.txt"));
        lock (sent) Assert.NotEmpty(sent);

        // Two images shared together arrive as one message with two attachments in the order
        // given, so the first one has width 4.
        await ana.OnUiAsync(() => ana.Call.ShareImages([TempFile("a.png", StandInServer.Png(4, 3)), TempFile("b.png", StandInServer.Png(2, 2))]));
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Attachments?.Count == 2));
        var gallery = ben.Call.Chat.Messages.First(m => m.Attachments?.Count == 2).Attachments!;
        Assert.Equal(4, gallery[0].Image?.Width);

        var revealed = new List<string>();
        // Reveal is replaced with the list's Add, so the test receives the path the download was
        // saved to.
        ben.Call.Downloads.Reveal = revealed.Add;
        var file = ben.Call.Chat.Messages.First(m => m.Attachment?.Name == "notes.txt").Attachment!;
        ben.Call.Downloads.Download(file);
        await AppParts.EventuallyAsync(() => revealed.Count == 1);
        Assert.Equal("the plan", await File.ReadAllTextAsync(revealed[0]));
        // On Windows the saved file must carry a Zone.Identifier alternate data stream. On other
        // systems that path must not exist.
        Assert.Equal(OperatingSystem.IsWindows(), File.Exists(revealed[0] + ":Zone.Identifier"));
        // LinkProvider resolves the second image to a URL whose bytes must equal the 2-by-2 PNG
        // that was sent.
        var view = await ben.Call.ChatImages.LinkProvider!(gallery[1], default); // the picture the image view decodes
        Assert.Equal(StandInServer.Png(2, 2), await new System.Net.Http.HttpClient().GetByteArrayAsync(view.Url));
        File.Delete(revealed[0]);

        // Workspace files matching notes are listed, and the first one is attached again, so
        // notes.txt is posted a second time.
        var attachable = await ana.OnUiAsync(() => ana.Call.AttachableFilesAsync("notes", null));
        await ana.OnUiAsync(() => ana.Call.AttachWorkspaceFilesAsync([attachable.Items.First().Id]));
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Count(m => m.Attachment?.Name == "notes.txt") == 2);
    }

    [Fact]
    public async Task A_meetings_card_is_posted_into_the_chat_and_its_ics_saved_and_revealed()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Chat");
        await using var _a = ana;
        await using var _b = ben;
        // The meeting starts one day from now in UTC with Ben invited. It is created directly
        // through the API, outside the call.
        var meeting = await ana.App.Api.CreateScheduledMeetingAsync(ana.App.Workspaces.Selected!.Id, new CreateScheduledMeetingRequest
        {
            Name = "Design review", StartsAt = DateTimeOffset.UtcNow.AddDays(1).ToString("o"), TimeZone = "UTC",
            MembersOnly = false, Invitees = new[] { ServerStandIn.BenEmail }.ToValueList(),
        });

        await ana.OnUiAsync(() => ana.Call.PostMeetingCardAsync(meeting.Id));
        MeetingCard? card = null;
        // The card is assigned inside the poll condition, so it holds Ben's received meeting once
        // the wait succeeds.
        await AppParts.EventuallyAsync(() => (card = ben.Call.Chat.Messages.FirstOrDefault(m => m.Meeting != null)?.Meeting) != null);
        Assert.Equal("Design review", card!.Name);

        string? revealed = null;
        // RevealFile is replaced to capture the saved path. The file must contain the meeting's
        // SUMMARY line, end in .ics, and is deleted afterwards.
        ben.Call.RevealFile = path => revealed = path;
        await ben.OnUiAsync(() => ben.Call.DownloadMeetingIcsAsync(card));
        Assert.Contains("SUMMARY:Design review", await File.ReadAllTextAsync(revealed!));
        Assert.EndsWith(".ics", revealed);
        File.Delete(revealed!);
    }

    [Fact]
    public async Task Google_picks_come_back_from_the_browser_and_import_with_progress_or_the_error_line()
    {
        // The extra setup step connects Ana's Google account by completing the URL returned by
        // StartGoogleConnectAsync.
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Chat", async ana => await ConnectAsync(await ana.App.Api.StartGoogleConnectAsync()));
        await using var _a = ana;
        await using var _b = ben;
        // Eight hex characters of a new GUID make the file id unique for each run.
        var pick = new GooglePick { Id = "1AbCdEfGhIjKlMn" + Guid.NewGuid().ToString("N")[..8], Name = "Plan", MimeType = "application/vnd.google-apps.document", SizeBytes = 24 };

        // The web page the browser opens answers through the app's scheme with the nonce it was given.
        Uri? opened = null;
        // The flow is declared before it is assigned, so the open-URL callback can call Receive on
        // the same flow.
        GooglePickerBrowserFlow flow = null!;
        flow = new GooglePickerBrowserFlow(new Uri("https://app.taltenor.test"), "taltenor", url =>
        {
            opened = url;
            // The callback reads the nonce from the opened URL's fragment. On a background task it
            // answers with a taltenor URL that carries that nonce and the picks as escaped JSON.
            // Returning true reports the URL as opened.
            var nonce = GooglePickerBrowserFlow.Values(url.Fragment.TrimStart('#'))!["nonce"];
            var picks = Uri.EscapeDataString(System.Text.Json.JsonSerializer.Serialize(new[] { new { id = pick.Id, name = pick.Name, mimeType = pick.MimeType, sizeBytes = 24 } }));
            Task.Run(() => flow.Receive(new Uri($"taltenor://google-picked#nonce={nonce}&picks={picks}")));
            return true;
        });
        // A null result from PickAsync becomes an empty list of picks.
        ana.Call.OnOpenGooglePicker = async (fragment, title) => await flow.PickAsync(fragment, title) ?? [];
        await AppParts.EventuallyAsync(() => ana.Call.GooglePickerAvailable);
        var sent = new List<long>();
        ana.Call.Uploads.PropertyChanged += (_, _) =>
        {
            foreach (var row in ana.Call.Uploads.Uploads)
                if (row.State is FileUploadCoordinator.PendingUpload.UploadState.Uploading { Sent: var bytes }) lock (sent) sent.Add(bytes);
        };

        // The opened picker URL must carry a token and source=docs. The imported document reaches
        // Ben named as the pick id plus .txt.
        await ana.OnUiAsync(() => ana.Call.PickFromGoogleAsync(GoogleImportSource.Docs, "Docs", "en"));
        Assert.Contains("/google-picker#token=", opened!.AbsoluteUri);
        Assert.Contains("source=docs", opened.Fragment);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Attachment?.Name == pick.Id + ".txt"));
        lock (sent) Assert.NotEmpty(sent);

        ben.Call.Uploads.EnqueueImport([pick], GoogleImportSource.Drive); // Ben never connected Google: the stream's error line
        // The failure shows on one of Ben's own upload rows as GoogleReconnect.
        await AppParts.EventuallyAsync(() => ben.Call.Uploads.Uploads.Any(row =>
            row.State is FileUploadCoordinator.PendingUpload.UploadState.Failed { Failure: UploadFailure.GoogleReconnect }));
    }

    [Fact]
    public async Task Figma_links_resolve_post_into_the_call_show_their_previews_and_a_quick_refresh_is_refused()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Chat");
        await using var _a = ana;
        await using var _b = ben;
        const string link = "https://www.figma.com/design/AbCdEfGhIjKlMnOpQrStUv/Checkout-Flow";
        Assert.True(ana.Call.FigmaAvailable);

        // ConnectAsync completes the Figma OAuth flow from the URL the call returns. After that,
        // the link resolves to its file's title.
        await ConnectAsync((await ana.OnUiAsync(() => ana.Call.StartFigmaConnectAsync()))!);
        Assert.Equal(new ResolvedFigmaLink.Ok("Checkout Flow"), await ana.OnUiAsync(() => ana.Call.ResolveFigmaLinkAsync(link)));
        // The same link is posted twice with the Compare layout. It arrives as one message with
        // two previews and keeps that layout.
        await ana.OnUiAsync(() => ana.Call.PostFigmaLinksAsync([link, link], LinkLayout.Compare));
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.LinkPreviews?.Count == 2));
        var posted = ben.Call.Chat.Messages.First(m => m.LinkPreviews?.Count == 2);
        Assert.Equal(LinkLayout.Compare, posted.LinkLayout);
        // The first preview's image link must serve a 1-by-1 PNG.
        var image = await ben.Call.LinkPreviewImages.LinkProvider(posted.LinkPreviews![0].Id, default);
        Assert.Equal(StandInServer.Png(1, 1), await new System.Net.Http.HttpClient().GetByteArrayAsync(image.Url));

        // An immediate refresh is refused with HTTP 429. Fetching the message again shows the
        // refusal recorded on that preview.
        var refused = await Assert.ThrowsAsync<APIError>(() => ana.OnUiAsync(() => ana.Call.RefreshLinkPreviewAsync(posted.Id, posted.LinkPreviews[0].Id)));
        Assert.Equal(429, refused.Status);
        var again = await ana.App.Api.FetchMessageAsync(ana.Call.Grant!, posted.Id);
        Assert.True(again.LinkPreviews![0].RefreshRefused);
    }
}
