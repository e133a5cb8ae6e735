/*
 * Tests ChatLog, which holds a call's messages, unread count, typing names and each author's
 * latest bubble. They cover how live messages are added and deduplicated, when they count as
 * unread, how server history merges in, and how updates and clearing work. ChatMessageWireTests
 * then checks ChatMessage's call-channel encoding and its history decoding.
 */
using System.Text;
using System.Text.Json;
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public class ChatLogTests
{
    static readonly DateTimeOffset Noon = new(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);

    static ChatMessage Message(string id, string author, int minute, string body = "hi") => new()
    {
        Id = id, AuthorIdentity = author, Body = body, CreatedAt = Noon.AddMinutes(minute),
    };

    [Fact]
    public void Messages_from_others_count_unread_once_however_they_arrive()
    {
        // LocalIdentity marks the user's own messages, which never count as unread.
        var log = new ChatLog { LocalIdentity = "me" };
        var told = new List<string>();
        log.OnUnread = message => told.Add(message.Id);

        // Only a's first arrival counts. b has the local identity as author, and c came with
        // fromChat: true, so neither is unread.
        log.Append(Message("a", "ann", 1), fromChat: false, fromSelf: true);
        // The same message again, from the presence socket this time.
        log.Append(Message("a", "ann", 1, "hi (edited)"), fromChat: false, fromSelf: true);
        log.Append(Message("b", "me", 2), fromChat: false, fromSelf: true);
        log.Append(Message("c", "ann", 3), fromChat: true, fromSelf: true);

        // The repeated id replaces the held copy in place, taking its new body, instead of adding
        // a row or counting again.
        Assert.Equal(["a", "b", "c"], log.Messages.Select(m => m.Id));
        Assert.Equal("hi (edited)", log.Messages[0].Body);
        Assert.Equal(1, log.UnreadCount);
        Assert.Equal(["a"], told);
    }

    [Fact]
    public void Reading_the_chat_clears_unread_and_keeps_new_messages_read()
    {
        var log = new ChatLog { LocalIdentity = "me" };
        log.Append(Message("a", "ann", 1), false, true);
        log.Append(Message("b", "bob", 2), false, true);
        Assert.Equal(2, log.UnreadCount);

        // While the chat is being read, unread drops to zero and new messages stay read. Once
        // reading stops, new ones count again.
        log.SetReading(true);
        log.Append(Message("c", "bob", 3), false, true);
        Assert.Equal(0, log.UnreadCount);

        log.SetReading(false);
        log.Append(Message("d", "bob", 4), false, true);
        Assert.Equal(1, log.UnreadCount);
    }

    [Fact]
    public void History_merges_in_time_order_takes_the_servers_copy_and_is_never_unread()
    {
        var log = new ChatLog { LocalIdentity = "me" };
        // Turning reading on and off clears the two live messages from unread before the history
        // arrives.
        log.Append(Message("live", "ann", 5), false, true);
        log.Append(Message("same-time", "bob", 5), false, true);
        log.SetReading(true);
        log.SetReading(false);

        // Merged rows go in by time, with old first and later last. live takes the server's body,
        // and same-time, at the same minute, stays after it. History never raises unread.
        log.Merge([Message("old", "bob", 1), Message("live", "ann", 5, "server copy"), Message("later", "bob", 9)]);

        Assert.Equal(["old", "live", "same-time", "later"], log.Messages.Select(m => m.Id));
        Assert.Equal("server copy", log.Messages[1].Body);
        Assert.Equal(0, log.UnreadCount);
    }

    [Fact]
    public void Updates_touch_only_held_messages_and_clearing_history_empties_the_log()
    {
        var log = new ChatLog();
        log.Append(Message("a", "ann", 1), false, false);

        // Update ignores an id the log does not hold and replaces the message for one it does.
        log.Update(Message("unknown", "ann", 2));
        log.Update(Message("a", "ann", 1, "edited"));

        Assert.Equal(["a"], log.Messages.Select(m => m.Id));
        Assert.Equal("edited", log.Messages[0].Body);

        log.NoteTyping("u1", "Ann");
        // ClearHistory empties the messages but keeps typing names, and Clear empties those too.
        log.ClearHistory();
        Assert.Empty(log.Messages);
        Assert.Equal("Ann", log.Typing["u1"]);

        log.Clear();
        Assert.Empty(log.Typing);
    }

    [Fact]
    public void A_live_message_shows_as_its_authors_bubble_but_a_history_load_does_not()
    {
        var log = new ChatLog();
        // A live message becomes its author's bubble, but a row merged from history does not.
        log.Append(Message("a", "ann", 1, "look"), fromChat: false, fromSelf: true);
        log.Merge([Message("b", "bob", 0)]);

        Assert.Equal("look", log.Bubbles.Message("ann")?.Body);
        Assert.Null(log.Bubbles.Message("bob"));
    }
}

public class ChatMessageWireTests
{
    [Fact]
    public void A_message_sent_over_the_call_reads_back_as_the_same_message()
    {
        var sent = new ChatMessage
        {
            Id = "m1", AuthorIdentity = "me", Body = "notes attached", CreatedAt = new DateTimeOffset(2026, 12, 10, 9, 30, 0, TimeSpan.Zero),
            Attachment = new ChatAttachment { Id = "f1", Name = "notes.pdf", MimeType = "application/pdf", SizeBytes = 2048 },
            MeetingRef = new ChatMeetingRef("mt1", "Standup"),
        };

        // The decoder takes the author from its second argument, not from the frame. So the
        // expected value is the sent message with that author.
        var received = ChatMessage.Decode(sent.EncodedForChannel(), "ann");

        Assert.NotNull(received);
        Assert.Equal("ann", received.AuthorIdentity);
        Assert.Equal(sent with { AuthorIdentity = "ann" }, received);
    }

    [Fact]
    public void A_gallery_sent_with_no_text_reads_back_over_the_call()
    {
        // An empty body is accepted when attachments carry the content.
        var sent = new ChatMessage
        {
            Id = "m2", AuthorIdentity = "me", Body = "", CreatedAt = new DateTimeOffset(2026, 12, 10, 9, 30, 0, TimeSpan.Zero),
            Attachments = ValueList.Of(
                new ChatAttachment { Id = "p1", Name = "a.png", MimeType = "image/png", SizeBytes = 10 },
                new ChatAttachment { Id = "p2", Name = "b.png", MimeType = "image/png", SizeBytes = 20 }),
        };

        Assert.Equal(sent with { AuthorIdentity = "ann" }, ChatMessage.Decode(sent.EncodedForChannel(), "ann"));
    }

    /// <summary>
    /// Each frame breaks one rule: another type, an empty body with nothing attached, an unreadable
    /// time, or no id.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"reaction","id":"x","body":"hi","createdAt":"2026-12-10T09:30:00Z"}""")]
    [InlineData("""{"type":"chat","id":"x","body":"","createdAt":"2026-12-10T09:30:00Z"}""")]
    [InlineData("""{"type":"chat","id":"x","body":"hi","createdAt":"yesterday"}""")]
    [InlineData("""{"type":"chat","body":"hi","createdAt":"2026-12-10T09:30:00Z"}""")]
    public void A_frame_that_is_not_a_chat_message_with_content_is_no_message(string json) =>
        Assert.Null(ChatMessage.Decode(Encoding.UTF8.GetBytes(json), "ann"));

    [Fact]
    public void A_links_block_that_is_not_a_figma_post_is_dropped_not_the_message()
    {
        // A links block not in the expected form becomes null while the message body is kept.
        var json = """{"type":"chat","id":"x","body":"see","createdAt":"2026-12-10T09:30:00Z","links":{"layout":"single","frames":[{"url":"https://example.com/a","title":"A"}]}}""";

        var message = ChatMessage.Decode(Encoding.UTF8.GetBytes(json), "ann");

        Assert.Equal("see", message?.Body);
        Assert.Null(message?.LinkPreviews);
    }

    [Fact]
    public void History_rows_take_the_authors_name_or_the_guests()
    {
        // An author object gives the name and avatar key, and guestName covers a row without one.
        // Fractional seconds keep their milliseconds.
        var json = """
            [{"id":"1","roomId":"r","userId":"u","authorIdentity":"ann","body":"hello","createdAt":"2026-12-10T09:30:00.250Z","author":{"id":"u","name":"Ann","avatarUrl":"a.png"}},
             {"id":"2","roomId":"r","authorIdentity":"guest_1","body":"hi","createdAt":"2026-12-10T09:31:00Z","guestName":"Visitor"}]
            """;

        var history = ChatMessage.DecodeHistory(Encoding.UTF8.GetBytes(json))!;

        Assert.Equal(["Ann", "Visitor"], history.Select(row => row.Message!.AuthorName));
        Assert.Equal("a.png", history[0].Message!.AvatarKey);
        Assert.Equal(250, history[0].CreatedAt.Millisecond);
        // A row with neither authorIdentity nor userId makes the whole history decode throw
        // JsonException rather than skip that row.
        Assert.Throws<JsonException>(() => ChatMessage.DecodeHistory(Encoding.UTF8.GetBytes("""[{"id":"1","roomId":"r","body":"x","createdAt":"2026-12-10T09:30:00Z"}]""")));
    }
}
