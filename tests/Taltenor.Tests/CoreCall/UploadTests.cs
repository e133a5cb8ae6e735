using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public class UploadTests
{
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Picked_google_files_import_one_at_a_time_and_leave_the_tray_once_sent()
    {
        var imported = new List<string>();
        var sent = new List<ChatMessage>();
        var gate = new TaskCompletionSource();
        var uploads = new FileUploadCoordinator { LocalIdentity = "me" };
        uploads.Importer = async (fileId, progress, _) =>
        {
            imported.Add(fileId);
            progress(10, null);
            await gate.Task;
            return new ChatMessage { Id = "m-" + fileId, AuthorIdentity = "me", Body = "", CreatedAt = DateTimeOffset.UnixEpoch };
        };
        uploads.OnSent = message => { sent.Add(message); return Task.CompletedTask; };

        uploads.EnqueueImport(
            [new GooglePick { Id = "doc", Name = "Plan", MimeType = "application/vnd.google-apps.document" },
             new GooglePick { Id = "sheet", Name = "Budget", MimeType = "application/pdf", SizeBytes = 900 }],
            GoogleImportSource.Drive);

        var rows = uploads.Rows;
        Assert.Equal([false, true], rows.Select(row => row.GoogleImport!.SizeKnown));
        Assert.All(rows, row => Assert.Equal(GoogleImportSource.Drive, row.GoogleImport!.Source));

        gate.SetResult();
        await Until(() => sent.Count == 2);
        Assert.Equal(["doc", "sheet"], imported);
        Assert.Empty(uploads.Rows);
    }

    [Fact]
    public void An_upload_that_stops_making_progress_fails_as_offline_and_may_be_retried()
    {
        var failure = UploadFailure.From(new UploadStalledException());

        Assert.IsType<UploadFailure.Offline>(failure);
        Assert.True(failure.IsRetryable);
    }
}
