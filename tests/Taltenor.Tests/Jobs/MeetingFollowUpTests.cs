/*
 * Tests for what follows a meeting: the rating prompt after a call, a problem report with its
 * attachment, and scheduling through ScheduledMeetingsModel and ScheduleMeetingForm.
 * InOwnWorkspaceAsync gives each test a new workspace with a random name. Server refusals arrive
 * as APIError, and the tests read its status and code or pass it to the form helpers.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Rating a call, reporting a problem, and the workspace's scheduled meetings.</summary>
public class MeetingFollowUpTests
{
    /// <summary>
    /// One English localization is shared by every test here to produce the expected texts.
    /// </summary>
    private static readonly Localization L = new(AppLanguage.En);

    /// <summary>Ben, signed in, in a fresh workspace of his own so its reports and meetings are the test's alone.</summary>
    private static async Task<AppParts> InOwnWorkspaceAsync()
    {
        var app = await AppParts.StartAsync();
        await app.SignInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        // Six hex characters of a new GUID make the workspace name unique, and Slug.From derives
        // its slug from that name.
        var name = "Meetings " + Guid.NewGuid().ToString("N")[..6];
        await app.Workspaces.CreateWorkspaceAsync(name, Slug.From(name));
        return app;
    }

    [Fact]
    public async Task A_member_who_left_rates_the_call_with_one_to_five_stars_and_a_guest_is_not_asked()
    {
        await using var ana = await CallParts.StartAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        await ana.App.Workspaces.SelectAsync(ana.App.Workspaces.Workspaces.First(w => w.Slug == "acme"));
        var roomId = await ana.NewRoomAsync("Rate");
        Assert.True(await ana.JoinAsync(roomId));
        var rating = new CallRatingPrompt();
        // The prompt receives the connection with the grant's member workspace id and then a Left
        // ending. Only after both does it hold a pending rating.
        rating.CallConnected(roomId, "Rate", ana.Call.Grant?.MemberWorkspaceId, null); // AppDelegate, on connecting
        await ana.LeaveAsync();
        rating.CallEnded(new CallRatingPrompt.Ending.Left());

        var pending = Assert.IsType<PendingCallRating>(rating.Pending);
        // The client key must be a 36-character string of lowercase hex digits and dashes.
        Assert.Matches("^[0-9a-f-]{36}$", pending.ClientKey);
        await ana.App.Api.SaveCallRatingAsync(pending.ClientKey, pending.Body(5));
        // A second save under the same key, this time with 6 stars, throws APIError.
        await Assert.ThrowsAsync<APIError>(() => ana.App.Api.SaveCallRatingAsync(pending.ClientKey, pending.Body(6)));

        // Without a member workspace id, the ended call leaves nothing pending.
        rating.CallConnected(roomId, "Rate", memberWorkspaceId: null, null); // a guest's grant names no member workspace
        rating.CallEnded(new CallRatingPrompt.Ending.Left());
        Assert.Null(rating.Pending);
    }

    [Fact]
    public async Task A_report_goes_with_its_attachment_once_and_an_attachment_over_4_MB_is_refused()
    {
        await using var app = await InOwnWorkspaceAsync();
        var folder = Directory.CreateTempSubdirectory("taltenor-report").FullName;
        var big = Path.Combine(folder, "big.png");
        // A file one byte over 4 MiB (4,194,305 bytes) is refused by Check for its size before any
        // upload.
        await File.WriteAllBytesAsync(big, new byte[4 * 1024 * 1024 + 1]);
        Assert.Equal(ReportForm.AttachmentRefusal.Size, ReportForm.Check(big).Refusal);

        var log = Path.Combine(folder, "log.txt");
        await File.WriteAllTextAsync(log, "audio dropped at 10:02");
        var (file, refusal) = ReportForm.Check(log);
        Assert.Null(refusal);
        // The description is trimmed, and the body is tied to the selected workspace.
        var body = ReportForm.Body(app.Workspaces.Selected!.Id, ReportForm.TrimmedDescription("  My microphone cut out. "), L);
        var sent = await app.Api.SendReportAsync(body, file);
        Assert.False(string.IsNullOrEmpty(sent.Id));

        // Sending the same report again returns 409 with the code reportLimit. ReportForm.Read
        // maps that to the form's limit error text.
        var again = await Assert.ThrowsAsync<APIError>(() => app.Api.SendReportAsync(body, file));
        Assert.Equal(409, again.Status);
        Assert.Equal("reportLimit", again.Code);
        Assert.Equal(new ReportForm.Failure.FormError(L["feedback.report.errorLimit"]), ReportForm.Read(again, L));
    }

    [Fact]
    public async Task A_meeting_is_scheduled_listed_edited_and_deleted_and_a_past_start_is_refused()
    {
        await using var app = await InOwnWorkspaceAsync();
        var meetings = new ScheduledMeetingsModel(app.Workspaces.Selected!.Id, app.Api);
        await meetings.LoadAsync();
        Assert.False(meetings.LoadFailed);
        Assert.Empty(meetings.Meetings);

        var now = DateTimeOffset.UtcNow;
        var past = new ScheduleMeetingForm(null, now, TimeZoneInfo.Utc) { Name = "Retro", Day = now.UtcDateTime.Date.AddDays(-1) };
        // Yesterday's start fails Validate with the past-start error. The server also refuses the
        // request, and after the error is cleared, SaveFailed puts the same text back from the
        // server's answer.
        Assert.False(past.Validate(now, L));
        Assert.Equal(L["scheduledMeetings.form.errorPast"], past.StartError);
        var refused = await Assert.ThrowsAsync<APIError>(() => meetings.CreateAsync(past.CreateRequest(L)));
        past.StartError = null;
        past.SaveFailed(refused, L);
        Assert.Equal(L["scheduledMeetings.form.errorPast"], past.StartError);

        var form = new ScheduleMeetingForm(null, now, TimeZoneInfo.Utc) { Name = "Planning" };
        form.Invitees.Add(new InviteeChip(ServerStandIn.AnaEmail));
        Assert.True(form.Validate(now, L));
        var created = await meetings.CreateAsync(form.CreateRequest(L));
        Assert.Equal("Planning", Assert.Single(meetings.Meetings).Name);
        Assert.True(created.CanEdit);

        // This edit form is built from the fetched meeting, and only its name changes, so its
        // update request carries no StartsAt.
        var edit = new ScheduleMeetingForm(await meetings.MeetingAsync(created.Id), now, TimeZoneInfo.Utc) { Name = "Planning, week 2" };
        Assert.Null(edit.UpdateRequest().StartsAt); // only the changed fields
        await meetings.UpdateAsync(created.Id, edit.UpdateRequest());
        Assert.Equal("Planning, week 2", Assert.Single(meetings.Meetings).Name);

        // After the delete, the model's list is empty again.
        await meetings.DeleteAsync(created.Id);
        Assert.Empty(meetings.Meetings);
    }
}
