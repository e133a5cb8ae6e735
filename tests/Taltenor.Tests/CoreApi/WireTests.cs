/*
 * Decodes server and call wire data and checks the result. It covers the fields of a refusal body,
 * the fallback for a non-JSON error page, and item-by-item equality of records holding lists. It
 * also covers the join-request badge and a chat message's round trip over the call channel.
 */
using System.Text;
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.CoreApi;

public class WireTests
{
    private static byte[] Utf8(string json) => Encoding.UTF8.GetBytes(json);

    [Fact]
    public void A_recording_refusal_is_read_from_the_error_body()
    {
        // The body carries both error and message plus a code and extra fields, in the shape the
        // server's refusals use.
        var error = APIError.Decode(403, Utf8(
            """{"error":"Recording needs the ultra plan.","message":"Recording needs the ultra plan.","code":"recordingAllowanceSpent","requiredPlan":"ultra","windowEnd":"2026-12-01T00:00:00.000Z"}"""));

        // The code recordingAllowanceSpent maps to the Spent reason. requiredPlan becomes the
        // plan, and windowEnd, parsed as UTC, becomes the return time.
        var block = RecordingBlock.From(error);

        Assert.Equal("Recording needs the ultra plan.", error.Message);
        Assert.Equal(RecordingBlock.BlockReason.Spent, block?.Reason);
        Assert.Equal("ultra", block?.RequiredPlan);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), block?.ComesBack);
    }

    [Fact]
    public void A_body_that_is_not_json_keeps_the_status_and_has_no_code()
    {
        // A non-JSON body still gives an error with the HTTP status and a non-empty message. It
        // has no code, so From finds no recording block in it.
        var error = APIError.Decode(502, Utf8("<html>Bad gateway</html>"));

        Assert.Equal(502, error.Status);
        Assert.Null(error.Code);
        Assert.Null(RecordingBlock.From(error));
        Assert.False(string.IsNullOrEmpty(error.Message));
    }

    [Fact]
    public void Records_holding_lists_are_equal_when_the_lists_hold_equal_items_in_order()
    {
        // Decodes with the client's own decoder settings, so the member roles in capitals are read
        // the way the client reads them.
        static WorkspaceDetail Detail(string json) => WireJson.Decode<WorkspaceDetail>(Utf8(json), APIClient.JsonDecoder);

        var owner = Detail("""{"id":"w1","name":"Acme","slug":"acme","members":[{"role":"OWNER"},{"role":"MEMBER"}]}""");
        var same = Detail("""{"id":"w1","name":"Acme","slug":"acme","members":[{"role":"OWNER"},{"role":"MEMBER"}]}""");
        var swapped = Detail("""{"id":"w1","name":"Acme","slug":"acme","members":[{"role":"MEMBER"},{"role":"OWNER"}]}""");

        // Equal lists give equal records and equal hash codes, while the same items swapped do
        // not. A members list with OWNER first reads as the Owner role.
        Assert.Equal(owner, same);
        Assert.Equal(owner.GetHashCode(), same.GetHashCode());
        Assert.NotEqual(owner, swapped);
        Assert.Equal(WorkspaceRole.Owner, owner.Role);
        Assert.Equal(ValueList.Of("a", "b"), new[] { "a", "b" }.ToValueList());
    }

    [Fact]
    public void The_waiting_badge_counts_object_rows_and_only_for_someone_who_can_answer()
    {
        // Only object entries count, so the null row is skipped and the badge shows 2. When
        // canAnswer is false the count is 0 even though a row is listed.
        var answering = WireJson.Decode<JoinRequestCount>(Utf8("""{"canAnswer":true,"requests":[{"id":"1"},{"id":"2"},null]}"""));
        var watching = WireJson.Decode<JoinRequestCount>(Utf8("""{"canAnswer":false,"requests":[{"id":"1"}]}"""));

        Assert.Equal(new JoinRequestCount(true, 2), answering);
        Assert.Equal(new JoinRequestCount(false, 0), watching);
    }

    [Fact]
    public void A_chat_message_sent_over_the_call_reads_back_as_the_same_message()
    {
        static ChatAttachment Picture(string id, int width) => new()
        {
            Id = id, Name = id + ".png", MimeType = "image/png", SizeBytes = 2048, Image = new ChatImageSize(width, 90),
        };
        var sent = new ChatMessage
        {
            Id = "m1",
            AuthorIdentity = "user-ana",
            Body = "Plans \u2014 \"v2\"",
            CreatedAt = new DateTimeOffset(2026, 12, 10, 18, 30, 5, 250, TimeSpan.Zero),
            Attachments = ValueList.Of(Picture("a", 160), Picture("b", 120)),
            MeetingRef = new ChatMeetingRef("meet-1", "Weekly"),
        };

        // The em dash, the quotes, the milliseconds and both picture sizes must survive encoding.
        // A frame of another type decodes to null rather than throwing.
        var received = ChatMessage.Decode(sent.EncodedForChannel(), "user-ana");

        Assert.Equal(sent, received);
        Assert.Null(ChatMessage.Decode(Encoding.UTF8.GetBytes("""{"type":"hand","raised":true}"""), "user-ana"));
    }
}
