using Taltenor.Core.SmartRoomAudio;
using Xunit;

namespace Taltenor.Tests.CoreCall;

/// <summary>The rules Smart Room Audio rests on: who holds the room's microphone, and when a peer is ruled out of the room.</summary>
public class RoomMicRulesTests
{
    [Fact]
    public void The_holder_keeps_the_mic_until_a_rival_is_a_quarter_louder_or_its_claim_lapses()
    {
        var book = new MicClaimBook();
        var t0 = DateTimeOffset.UnixEpoch;
        book.Record("bo", 0.4, t0);
        book.Record("al", 0.4, t0);
        Assert.Equal("al", book.Holder(t0));                      // a tie goes to the smaller identity

        // 0.49 / 0.4 = 1.225, under the 1.25 ratio, so al stays holder.
        book.Record("bo", 0.49, t0.AddSeconds(0.2));
        Assert.Equal("al", book.Holder(t0.AddSeconds(0.2)));      // louder, but under 1.25 times
        // 0.52 / 0.4 = 1.3, which reaches the ratio, so bo takes over.
        book.Record("bo", 0.52, t0.AddSeconds(0.3));
        Assert.Equal("bo", book.Holder(t0.AddSeconds(0.3)));

        // 0.55 / 0.52 ≈ 1.06, under the ratio.
        book.Record("al", 0.55, t0.AddSeconds(0.5));
        Assert.Equal("bo", book.Holder(t0.AddSeconds(0.5)));      // the new incumbent is kept in turn
        Assert.Equal("al", book.Holder(t0.AddSeconds(1.1)));      // bo's claim is over 0.7 s old
        // With bo's claim lapsed and al released, nobody holds the mic.
        book.Release("al");
        Assert.Null(book.Holder(t0.AddSeconds(1.1)));
    }

    [Fact]
    public void Only_a_fourth_audible_miss_in_a_row_rules_a_peer_out()
    {
        var state = new PeerVerdictState();
        // Miss and ambiguous differ only in the first value. Inaudible has the same first value as
        // miss but lower levels.
        VerdictProbe miss = new(0.1, -30, -30), inaudible = new(0.1, -60, -60), ambiguous = new(0.5, -30, -30);
        // The miss run goes 1, 2, 2, 3, 0, 1, 2, 3, 4, and only the last step rules the peer out.
        var verdicts = new[] { miss, miss, inaudible, miss, ambiguous, miss, miss, miss, miss }.Select(probe => state.Apply(probe)).ToList();
        // An inaudible probe leaves the run standing, an ambiguous one starts it over.
        Assert.Equal([.. Enumerable.Repeat(CoLocationVerdict.Pending, 8), CoLocationVerdict.RuledOut], verdicts);
        // A score that reaches confirmScore confirms the peer even at inaudible levels.
        Assert.Equal(CoLocationVerdict.Confirmed, state.Apply(new VerdictProbe(0.8, -60, -60), confirmScore: 0.8));
    }
}
