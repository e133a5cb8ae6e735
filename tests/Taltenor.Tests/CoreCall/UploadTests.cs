using System.Collections.Concurrent;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public class UploadTests
{
    /// <summary>The UI thread the upload tray runs on: posts run one at a time, on the test's thread.</summary>
    sealed class UiLoop : SynchronizationContext
    {
        /// <summary>
        /// Unbounded queue: Post never blocks, and callbacks wait until RunUntil drains them.
        /// </summary>
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _posted = new();

        public override void Post(SendOrPostCallback d, object? state) => _posted.Add((d, state));

        /// <summary>
        /// Runs posted callbacks for up to 10 s. The 10 ms take timeout re-checks done between
        /// posts.
        /// </summary>
        public void RunUntil(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < end)
                if (_posted.TryTake(out var post, 10)) post.Callback(post.State);
            // Fails the test rather than letting it pass on timeout.
            Assert.True(done());
        }
    }

    [Fact]
    public void Picked_google_files_import_one_at_a_time_and_leave_the_tray_once_sent()
    {
        // Restored in finally so later tests on this thread see the previous context.
        var before = SynchronizationContext.Current;
        var loop = new UiLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        try
        {
            var imported = new List<string>();
            var sent = new List<ChatMessage>();
            var gate = new TaskCompletionSource();
            var uploads = new FileUploadCoordinator { LocalIdentity = "me" };
            // Each import blocks on gate. A second concurrent import would show up in imported
            // before the gate opens.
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

            // A Google-native document has no byte size, and the PDF's size is known.
            Assert.Equal([false, true], uploads.Rows.Select(row => row.GoogleImport!.SizeKnown));
            Assert.All(uploads.Rows, row => Assert.Equal(GoogleImportSource.Drive, row.GoogleImport!.Source));
            loop.RunUntil(() => imported.Count == 1);
            Assert.Equal(["doc"], imported);

            gate.SetResult();
            // Once the gate opens, both imports finish and each row leaves the tray after OnSent.
            loop.RunUntil(() => sent.Count == 2);
            Assert.Equal(["doc", "sheet"], imported);
            Assert.Empty(uploads.Rows);
        }
        finally { SynchronizationContext.SetSynchronizationContext(before); }
    }

    [Fact]
    public void An_upload_that_stops_making_progress_fails_as_offline_and_may_be_retried()
    {
        // A stalled upload counts as offline, which is retryable.
        var failure = UploadFailure.From(new UploadStalledException());

        Assert.IsType<UploadFailure.Offline>(failure);
        Assert.True(failure.IsRetryable);
    }
}
