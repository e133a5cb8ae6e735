using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;
using Taltenor.StandIn.Server;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Jobs D1-D7, D11 and D12 in a call: Ana and Ben in a room of their own in Acme.</summary>
public class ChatCallJobsTests
{
    private static async Task<(CallParts Ana, CallParts Ben)> BothInOwnRoomAsync()
    {
        var ana = await CallParts.StartAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        var ben = await CallParts.StartAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        foreach (var parts in new[] { ana, ben })
            await parts.App.Workspaces.SelectAsync(parts.App.Workspaces.Workspaces.First(w => w.Slug == "acme"));
        var roomId = await ana.NewRoomAsync("Chat");
        await ben.App.Workspaces.ReloadRoomsAsync();
        Assert.True(await ana.JoinAsync(roomId));
        Assert.True(await ben.JoinAsync(roomId));
        await AppParts.EventuallyAsync(() => ana.Call.IsInCall && ben.Call.IsInCall
            && ana.App.Presence.Status is Core.Presence.PresenceSocket.Status.Connected
            && ben.App.Presence.Status is Core.Presence.PresenceSocket.Status.Connected);
        return (ana, ben);
    }

    private static string TempFile(string name, byte[] bytes)
    {
        var folder = Path.Combine(Path.GetTempPath(), "taltenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task D1_D2_D3_D12_a_message_reaches_the_other_side_toasts_there_and_is_in_the_history_of_who_joins_later()
    {
        var (ana, ben) = await BothInOwnRoomAsync();
        await using var _a = ana;
        await using var _b = ben;
        var toasts = new List<NotificationContent>();
        ben.Call.OnChatUnread = message => toasts.Add(NotificationCentre.ChatMessage(
            message, ben.Call.AuthorName(message, "someone"), "Chat", NotificationCentre.ChatPreview(message, new Localization(AppLanguage.En))));

        ana.Call.NoteLocalTyping();
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Typing.ContainsKey(ana.App.Session.User!.Id));

        await ana.Call.SendMessageAsync(new string('x', SendMessageRequest.MaximumLength + 1)); // the server refuses it too
        await ana.Call.SendMessageAsync("  hello Ben  ");
        Assert.Equal("hello Ben", ana.Call.Chat.Messages.Single().Body);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Count == 1 && toasts.Count == 1);
        Assert.Equal(1, ben.Call.Chat.UnreadCount);
        Assert.Equal(("hello Ben", "Ana Ortiz"), (toasts[0].Body, toasts[0].Subtitle));

        await ben.LeaveAsync();
        ben.Call.Chat.Clear();
        Assert.True(await ben.JoinAsync(ana.Call.RoomId!));
        Assert.Equal("hello Ben", ben.Call.Chat.Messages.Single().Body);
    }

    [Fact]
    public async Task D4_D5_D6_D7_files_upload_with_progress_pictures_go_as_one_gallery_and_both_view_download_and_attach_again()
    {
        var (ana, ben) = await BothInOwnRoomAsync();
        await using var _a = ana;
        await using var _b = ben;
        var big = TempFile("big.bin", []);
        using (var stream = File.OpenWrite(big)) stream.SetLength(25L * 1024 * 1024 + 1);
        var notes = TempFile("notes.txt", System.Text.Encoding.UTF8.GetBytes("the plan"));
        var sent = new List<long>();
        ana.Call.Uploads.PropertyChanged += (_, _) =>
        {
            foreach (var row in ana.Call.Uploads.Uploads)
                if (row.State is FileUploadCoordinator.PendingUpload.UploadState.Uploading { Sent: var bytes }) lock (sent) sent.Add(bytes);
        };

        ana.Call.ShareFiles([big, notes]);
        var refused = ana.Call.Uploads.Uploads.First(row => row.File.Name == "big.bin");
        Assert.IsType<UploadFailure.TooLarge>(Assert.IsType<FileUploadCoordinator.PendingUpload.UploadState.Failed>(refused.State).Failure);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Attachment?.Name == "notes.txt"));
        lock (sent) Assert.NotEmpty(sent);

        ana.Call.ShareImages([TempFile("a.png", StandInServer.Png(4, 3)), TempFile("b.png", StandInServer.Png(2, 2))]);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Attachments?.Count == 2));
        var gallery = ben.Call.Chat.Messages.First(m => m.Attachments?.Count == 2).Attachments!;
        Assert.Equal(4, gallery[0].Image?.Width);

        var revealed = new List<string>();
        ben.Call.Downloads.Reveal = revealed.Add;
        var file = ben.Call.Chat.Messages.First(m => m.Attachment?.Name == "notes.txt").Attachment!;
        ben.Call.Downloads.Download(file);
        await AppParts.EventuallyAsync(() => revealed.Count == 1);
        Assert.Equal("the plan", await File.ReadAllTextAsync(revealed[0]));
        Assert.Equal(OperatingSystem.IsWindows(), File.Exists(revealed[0] + ":Zone.Identifier"));
        var view = await ben.Call.ChatImages.LinkProvider!(gallery[1], default); // the picture the image view decodes
        Assert.Equal(StandInServer.Png(2, 2), await new System.Net.Http.HttpClient().GetByteArrayAsync(view.Url));
        File.Delete(revealed[0]);

        var attachable = await ana.Call.AttachableFilesAsync("notes", null);
        await ana.Call.AttachWorkspaceFilesAsync([attachable.Items.First().Id]);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Count(m => m.Attachment?.Name == "notes.txt") == 2);
    }

    [Fact]
    public async Task D11_a_meetings_card_is_posted_into_the_chat_and_its_ics_saved_and_revealed()
    {
        var (ana, ben) = await BothInOwnRoomAsync();
        await using var _a = ana;
        await using var _b = ben;
        var meeting = await ana.App.Api.CreateScheduledMeetingAsync(ana.App.Workspaces.Selected!.Id, new CreateScheduledMeetingRequest
        {
            Name = "Design review", StartsAt = DateTimeOffset.UtcNow.AddDays(1).ToString("o"), TimeZone = "UTC",
            MembersOnly = false, Invitees = new[] { ServerStandIn.BenEmail }.ToValueList(),
        });

        await ana.Call.PostMeetingCardAsync(meeting.Id);
        await AppParts.EventuallyAsync(() => ben.Call.Chat.Messages.Any(m => m.Meeting != null));
        var card = ben.Call.Chat.Messages.First(m => m.Meeting != null).Meeting!;
        Assert.Equal("Design review", card.Name);

        string? revealed = null;
        ben.Call.RevealFile = path => revealed = path;
        await ben.Call.DownloadMeetingIcsAsync(card);
        Assert.Contains("SUMMARY:Design review", await File.ReadAllTextAsync(revealed!));
        Assert.EndsWith(".ics", revealed);
        File.Delete(revealed!);
    }
}
