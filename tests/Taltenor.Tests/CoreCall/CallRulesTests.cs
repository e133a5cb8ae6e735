/*
 * Unit tests for small call rules. They cover when a knock counts as unanswered and how recording
 * consent is read from participant attributes. They also cover the default inputs on a rejoin,
 * share link building, far-end speech verification, and which screen shares survive a rejoin.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public class CallRulesTests
{
    /// <summary>
    /// Either limit is enough: attempt 14 after 5 s and attempt 2 after 95 s both count. 13
    /// attempts after 80 s do not.
    /// </summary>
    [Theory]
    [InlineData(0, 10, false)]
    [InlineData(13, 80, false)]
    [InlineData(14, 5, true)]   // the schedule's 15 waits of 6 s
    [InlineData(2, 95, true)]   // slow answers: the clock ran out first
    public void A_knock_is_unanswered_once_ninety_seconds_have_passed_either_way(int attempt, int waitedSeconds, bool unanswered) =>
        Assert.Equal(unanswered, ConnectionRules.IsSaidUnanswered(attempt, TimeSpan.FromSeconds(waitedSeconds)));

    [Fact]
    public void The_consent_answer_is_read_from_the_participants_attributes()
    {
        // Only the recordingConsent value matters and other attributes are ignored. A value other
        // than agreed or declined, or a missing key, gives null.
        Assert.Equal(RecordingConsentAnswer.Agreed,
            RecordingConsentAnswers.FromAttributes(new Dictionary<string, string> { ["recordingConsent"] = "agreed", ["mutedForAll"] = "1" }));
        Assert.Equal(RecordingConsentAnswer.Declined,
            RecordingConsentAnswers.FromAttributes(new Dictionary<string, string> { ["recordingConsent"] = "declined" }));
        Assert.Null(RecordingConsentAnswers.FromAttributes(new Dictionary<string, string> { ["recordingConsent"] = "maybe" }));
        Assert.Null(RecordingConsentAnswers.FromAttributes(new Dictionary<string, string>()));
    }

    /// <summary>
    /// Converting a nullable LocalInputs to a tuple gives (true, true) when nothing was noted, and
    /// the noted values otherwise.
    /// </summary>
    [Fact]
    public void A_rejoin_with_no_inputs_noted_starts_with_both_on()
    {
        (bool Microphone, bool Camera) none = (LocalInputs?)null;
        (bool Microphone, bool Camera) noted = (LocalInputs?)new LocalInputs(Microphone: true, Camera: false);

        Assert.Equal((true, true), none);
        Assert.Equal((true, false), noted);
    }

    [Fact]
    public void Share_links_point_at_the_web_site()
    {
        var web = new Uri("http://127.0.0.1:5173/");

        // A value starting with a slash is joined to the web root as it is, and a workspace and
        // room pair becomes /r/... with the space escaped. Display drops the scheme and the
        // trailing slash, and the privacy link gains the language prefix.
        Assert.Equal("http://127.0.0.1:5173/i/abc", ShareLinks.Room("/i/abc", null, web)?.AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5173/r/acme/daily%20sync", ShareLinks.Room("acme", "daily sync", web)?.AbsoluteUri);
        Assert.Equal("127.0.0.1:5173/i/abc", ShareLinks.Display(new Uri("http://127.0.0.1:5173/i/abc/")));
        Assert.Equal("http://127.0.0.1:5173/de/privacy", ShareLinks.PrivacyPolicy(AppLanguage.De, web).AbsoluteUri);
    }

    [Fact]
    public void Measuring_the_far_end_again_needs_a_fresh_verification()
    {
        // A second SetMeasuring(true) keeps the first start time rather than moving it forward by
        // a second.
        var start = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        var farEnd = new FarEndSpeech();
        farEnd.SetMeasuring(true, start);
        farEnd.SetMeasuring(true, start.AddSeconds(1));
        Assert.Equal(start, farEnd.MeasuringSince);

        // Verified is expected once NoteLiveKit(true) is noted and sound is heard 0.2 s later.
        farEnd.NoteLiveKit(true, start.AddSeconds(1));
        farEnd.NoteHeard(start.AddSeconds(1.2));
        Assert.True(farEnd.Verified);

        // Turning measuring off clears the start, the heard time and the verification. The next
        // measurement must therefore verify from scratch.
        farEnd.SetMeasuring(false, start.AddSeconds(2));
        Assert.Equal((null, null, false), (farEnd.MeasuringSince, farEnd.HeardAt, farEnd.Verified));
    }
}

public class RejoinTests
{
    [Fact]
    public void A_rejoin_stops_the_shares_it_gave_no_ticket_to_and_keeps_all_without_tickets()
    {
        var stopped = new List<string>();
        var sharing = new Taltenor.Core.Sharing.ScreenSharePublisher();
        foreach (var id in new[] { "a", "b" })
            sharing.Record(id, new(Taltenor.Core.Sharing.ShareSurface.Monitor, null, StopCapture: () => stopped.Add(id)));

        // ReplaceTickets(null) keeps every recorded share. A list keeps only the named shares and
        // calls StopCapture on each one dropped.
        sharing.ReplaceTickets(null);
        Assert.Equal(2, sharing.Published.Count);

        sharing.ReplaceTickets(["a"]);
        Assert.Equal(["a"], sharing.Published.Keys);
        Assert.Equal(["b"], stopped);
    }
}
