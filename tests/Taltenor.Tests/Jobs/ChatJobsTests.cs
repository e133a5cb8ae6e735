using System.Net.Http;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Jobs D1-D13 that need no call: chat through the API, the client's refusals, links, Figma, Google and the toast.</summary>
public class ChatJobsTests
{
    private static async Task<(AppParts App, Room Room)> AnaInOwnRoomAsync()
    {
        var app = await AppParts.StartAsync();
        await app.SignInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        var acme = app.Workspaces.Workspaces.First(w => w.Slug == "acme");
        var slug = "chat-" + Guid.NewGuid().ToString("N")[..8];
        return (app, await app.Api.CreateRoomAsync(acme.Id, slug, slug));
    }

    // The browser that follows an OAuth authorize page to its end.
    private static async Task ConnectAsync(Uri authorizeUrl)
    {
        using var browser = new HttpClient();
        (await browser.GetAsync(authorizeUrl)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task D1_a_guest_reads_the_rooms_history_through_the_invite_code()
    {
        var (ana, _) = await AnaInOwnRoomAsync();
        await using var _ana = ana;
        var acme = ana.Workspaces.Workspaces.First(w => w.Slug == "acme");
        var instant = await ana.Api.CreateInstantRoomAsync(acme.Id);
        var host = await ana.Api.InstantRoomTokenAsync(instant.InviteCode!, "Ana");
        await ana.Api.SendMessageAsync(host, "welcome aboard");

        await using var eve = await AppParts.StartAsync();
        await eve.SignInAsync("eve@taltenor.test", "eve-password-1");
        var guest = await eve.Api.InstantRoomTokenAsync(instant.InviteCode!, "Eve");
        Assert.True(LiveKitIdentity.IsGuest(guest.Identity));
        var history = await eve.Api.ListMessagesAsync(guest, 50);
        Assert.Equal("welcome aboard", history.Single().Body);
        var reply = await eve.Api.SendMessageAsync(guest, "thanks");
        Assert.Equal(guest.Identity, reply.AuthorIdentity);
    }

    [Fact]
    public void D2_a_draft_over_4000_characters_is_refused_before_it_is_sent()
    {
        Assert.True(ChatDraft.CanSend(new string('a', SendMessageRequest.MaximumLength)));
        Assert.False(ChatDraft.CanSend(new string('a', SendMessageRequest.MaximumLength + 1)));
        Assert.True(ChatDraft.CanSend(string.Concat(Enumerable.Repeat("👍🏽", 4000)))); // counted as the user sees them
        Assert.False(ChatDraft.CanSend("  \r\n "));
        Assert.Equal("one\ntwo\nthree", ChatDraft.Body("one\r\ntwo\rthree"));
    }

    [Fact]
    public async Task D8_google_import_opens_the_picker_reads_the_picks_and_streams_progress_or_its_error()
    {
        var (ana, room) = await AnaInOwnRoomAsync();
        await using var _ana = ana;
        var refused = await Assert.ThrowsAsync<APIError>(() => ana.Api.ImportGoogleFileAsync(room.Id, "1AbCdEfGhIjKlMn", (_, _) => { }));
        Assert.Equal(422, refused.Status);
        Assert.Equal("google_reconnect", refused.Code);

        await ConnectAsync(await ana.Api.StartGoogleConnectAsync());
        var session = await ana.Api.GooglePickerSessionAsync();
        Assert.NotNull(session);

        Uri? opened = null;
        var flow = new GooglePickerBrowserFlow(new Uri("https://app.taltenor.test"), "taltenor", url => { opened = url; return true; });
        var picking = flow.PickAsync($"token={session!.AccessToken}&key={session.ApiKey}&source=docs", "Docs");
        var nonce = GooglePickerBrowserFlow.Values(opened!.Fragment.TrimStart('#'))!["nonce"];
        Assert.StartsWith("https://app.taltenor.test/google-picker#token=", opened.AbsoluteUri);
        Assert.True(flow.Receive(new Uri("taltenor://google-picked#nonce=wrong&picks=[]")));
        Assert.False(picking.IsCompleted);
        var picks = Uri.EscapeDataString("[{\"id\":\"1AbCdEfGhIjKlMn\",\"name\":\"Plan\",\"mimeType\":\"application/vnd.google-apps.document\",\"sizeBytes\":24}]");
        Assert.True(flow.Receive(new Uri($"taltenor://google-picked#nonce={nonce}&picks={picks}")));
        var pick = Assert.Single((await picking)!);
        Assert.Equal("Plan", pick.Name);

        var progress = new List<(long, long?)>();
        var message = await ana.Api.ImportGoogleFileAsync(room.Id, pick.Id, (loaded, total) => { lock (progress) progress.Add((loaded, total)); });
        Assert.Equal(pick.Id + ".txt", message.Attachment?.Name);
        await AppParts.EventuallyAsync(() => { lock (progress) return progress.Count == 2; });
        Assert.Equal(progress[1].Item2, progress[1].Item1);
    }

    [Fact]
    public async Task D9_D10_figma_links_resolve_once_connected_post_as_previews_and_a_quick_refresh_is_refused()
    {
        var (ana, room) = await AnaInOwnRoomAsync();
        await using var _ana = ana;
        const string link = "https://www.figma.com/design/AbCdEfGhIjKlMnOpQrStUv/Checkout-Flow";

        await ConnectAsync(await ana.Api.StartFigmaConnectAsync());
        Assert.Equal(new ResolvedFigmaLink.Ok("Checkout Flow"), await ana.Api.ResolveFigmaLinkAsync(link));
        var posted = await ana.Api.PostFigmaLinksAsync(room.Id, [link, link], LinkLayout.Compare);
        Assert.Equal(LinkLayout.Compare, posted.LinkLayout);
        Assert.Equal(2, posted.LinkPreviews?.Count);
        Assert.NotNull(await ana.Api.LinkPreviewViewLinkAsync(await ana.Api.LivekitTokenAsync(room.Id), posted.LinkPreviews![0].Id));

        var refused = await Assert.ThrowsAsync<APIError>(() => ana.Api.RefreshLinkPreviewAsync(posted.Id, posted.LinkPreviews[0].Id));
        Assert.Equal(429, refused.Status);
        var again = await ana.Api.FetchMessageAsync(await ana.Api.LivekitTokenAsync(room.Id), posted.Id);
        Assert.True(again.LinkPreviews![0].RefreshRefused);
    }

    [Fact]
    public void D12_D13_an_unread_message_toasts_its_room_author_and_text_and_its_links_are_found()
    {
        var l = new Localization(AppLanguage.En);
        var message = new ChatMessage
        {
            Id = "m1", AuthorIdentity = "u-ben", Body = "Spec at https://taltenor.test/spec, and www.example.com/a.",
            CreatedAt = DateTimeOffset.UnixEpoch,
        };
        var toast = NotificationCentre.ChatMessage(message, "Ben", "Design", NotificationCentre.ChatPreview(message, l));
        Assert.Equal(("Design", "Ben"), (toast.Title, toast.Subtitle));
        Assert.Equal("Spec at taltenor.test…, and example.com….", toast.Body); // links shortened to their hosts
        Assert.Equal(NotificationAction.OpenChat, NotificationCentre.ActionOf(toast.UserInfo));

        var links = MessageLinks.Links(message.Body);
        Assert.Equal(["https://taltenor.test/spec", "www.example.com/a"], links.Select(link => link.Text));
        Assert.Equal("https", links[1].ToUri().Scheme);
        Assert.Equal(message.Body.IndexOf("https", StringComparison.Ordinal), links[0].Start);
    }
}
