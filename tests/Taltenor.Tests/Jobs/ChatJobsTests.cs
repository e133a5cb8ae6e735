/*
 * Chat tests that need no call. A guest reads and posts in an instant room through its invite
 * code. ChatDraft decides whether a draft can be sent and normalises its line breaks.
 * NotificationCentre and MessageLinks turn a message body into a toast and a list of links.
 * AnaInOwnRoomAsync signs in, picks the workspace with slug acme and creates a room there.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Chat jobs that need no call: a guest's history, the client's refusals, the toast's content and links.</summary>
public class ChatJobsTests
{
    private static async Task<(AppParts App, Room Room)> AnaInOwnRoomAsync()
    {
        var app = await AppParts.StartAsync();
        await app.SignInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        var acme = app.Workspaces.Workspaces.First(w => w.Slug == "acme");
        // The slug is chat- plus eight hex characters of a new GUID, and it is passed as both of
        // the last two arguments.
        var slug = "chat-" + Guid.NewGuid().ToString("N")[..8];
        return (app, await app.Api.CreateRoomAsync(acme.Id, slug, slug));
    }

    [Fact]
    public async Task A_guest_reads_the_rooms_history_through_the_invite_code()
    {
        var (ana, _) = await AnaInOwnRoomAsync();
        await using var _ana = ana;
        var acme = ana.Workspaces.Workspaces.First(w => w.Slug == "acme");
        var instant = await ana.Api.CreateInstantRoomAsync(acme.Id);
        // The host token comes from the invite code under the name Ana, and the welcome message is
        // sent with it.
        var host = await ana.Api.InstantRoomTokenAsync(instant.InviteCode!, "Ana");
        await ana.Api.SendMessageAsync(host, "welcome aboard");

        await using var eve = await AppParts.StartAsync();
        await eve.SignInAsync("eve@taltenor.test", "eve-password-1");
        // A second signed-in user who takes a token through the same invite code gets a guest
        // identity. That guest can still read the earlier history and post under that identity.
        var guest = await eve.Api.InstantRoomTokenAsync(instant.InviteCode!, "Eve");
        Assert.True(LiveKitIdentity.IsGuest(guest.Identity));
        var history = await eve.Api.ListMessagesAsync(guest, 50);
        Assert.Equal("welcome aboard", history.Single().Body);
        var reply = await eve.Api.SendMessageAsync(guest, "thanks");
        Assert.Equal(guest.Identity, reply.AuthorIdentity);
    }

    [Fact]
    public void A_draft_over_4000_characters_is_refused_before_it_is_sent()
    {
        Assert.True(ChatDraft.CanSend(new string('a', SendMessageRequest.MaximumLength)));
        Assert.False(ChatDraft.CanSend(new string('a', SendMessageRequest.MaximumLength + 1)));
        // Each 👍🏽 is four UTF-16 code units (two surrogate pairs), so a count by code units would
        // put this draft at 16,000, far over the limit.
        Assert.True(ChatDraft.CanSend(string.Concat(Enumerable.Repeat("👍🏽", 4000)))); // counted as the user sees them
        // A draft of only whitespace cannot be sent. Body turns both CRLF and a lone CR into LF.
        Assert.False(ChatDraft.CanSend("  \r\n "));
        Assert.Equal("one\ntwo\nthree", ChatDraft.Body("one\r\ntwo\rthree"));
    }

    [Fact]
    public void An_unread_message_toasts_its_room_author_and_text_and_its_links_are_found()
    {
        var l = new Localization(AppLanguage.En);
        var message = new ChatMessage
        {
            Id = "m1", AuthorIdentity = "u-ben", Body = "Spec at https://taltenor.test/spec, and www.example.com/a.",
            CreatedAt = DateTimeOffset.UnixEpoch,
        };
        // The toast's title is the room name and its subtitle the author. Its user info maps back
        // to the OpenChat action.
        var toast = NotificationCentre.ChatMessage(message, "Ben", "Design", NotificationCentre.ChatPreview(message, l));
        Assert.Equal(("Design", "Ben"), (toast.Title, toast.Subtitle));
        Assert.Equal("Spec at taltenor.test…, and example.com….", toast.Body); // links shortened to their hosts
        Assert.Equal(NotificationAction.OpenChat, NotificationCentre.ActionOf(toast.UserInfo));

        // Both the scheme-prefixed link and the bare www link are found, without the comma and
        // period after them. The www link gains https when turned into a Uri, and Start is its
        // character offset in the body.
        var links = MessageLinks.Links(message.Body);
        Assert.Equal(["https://taltenor.test/spec", "www.example.com/a"], links.Select(link => link.Text));
        Assert.Equal("https", links[1].ToUri().Scheme);
        Assert.Equal(message.Body.IndexOf("https", StringComparison.Ordinal), links[0].Start);
    }
}
