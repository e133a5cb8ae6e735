namespace Taltenor.Core.Drawing;

/// <summary>
/// The waiting side of asking another room to take your screenshot: who you asked, and the two
/// results - whether they accepted, and the file they sent. A plain synchronized record with no
/// awaiting of its own, so the app's async code just awaits the completion sources handed back here.
/// A late or stray answer matches nothing and is ignored.
/// </summary>
public sealed class ShotReplies
{
    private sealed class Pending(string sharer)
    {
        public string Sharer { get; } = sharer;
        public TaskCompletionSource<bool> Accepted { get; } = new();
        public TaskCompletionSource<string?> Ready { get; } = new();
    }

    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    /// <summary>Wait for a reply to this request: whether it was accepted, and the file sent.</summary>
    public (Task<bool> Accepted, Task<string?> FileId) Expect(string requestId, string sharer)
    {
        var pending = new Pending(sharer);
        using (_lock.EnterScope()) { _pending[requestId] = pending; }

        return (pending.Accepted.Task, pending.Ready.Task);
    }

    public bool IsWaiting(string requestId) { using (_lock.EnterScope()) { return _pending.ContainsKey(requestId); } }

    public void Handle(ScreenshotPayload payload, string from)
    {
        if (payload is ScreenshotPayload.Request) { return; }

        Pending? pending;
        using (_lock.EnterScope())
        {
            // Only the room that was asked can answer; a matching id from anyone else is ignored.
            if (!_pending.TryGetValue(payload.RequestId, out pending) || pending.Sharer != from) { return; }
        }

        switch (payload)
        {
            case ScreenshotPayload.Accepted:
                // Leaves the entry pending, since the file is still to come.
                pending.Accepted.TrySetResult(true);

                break;
            case ScreenshotPayload.Ready ready:
                // Also marks it accepted if no Accepted reply came first.
                Settle(payload.RequestId, ready.FileId);

                break;
            default:
                // Any other reply is a refusal; after an acceptance only the null file takes
                // effect.
                Settle(payload.RequestId, null);

                break;
        }
    }

    // Give up on a request (the asker's own timeout): no file, and anyone still waiting for the
    // acceptance is told it refused, so neither awaiter is left hanging.
    public void Forget(string requestId) => Settle(requestId, null);

    public void Clear()
    {
        List<string> waiting;
        using (_lock.EnterScope()) { waiting = [.._pending.Keys]; }

        foreach (var requestId in waiting) { Forget(requestId); }
    }

    private void Settle(string requestId, string? fileId)
    {
        Pending? pending;
        using (_lock.EnterScope())
        {
            // Removal decides who settles: every later Settle for this id, and any stray reply,
            // finds nothing.
            if (!_pending.Remove(requestId, out pending)) { return; }
        }

        // Completed outside the lock, so continuations that run inline here never run while
        // holding it.
        pending.Accepted.TrySetResult(fileId is not null);
        pending.Ready.TrySetResult(fileId);
    }
}
