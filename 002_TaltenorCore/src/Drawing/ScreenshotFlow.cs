using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Drawing;

/// <summary>
/// A screenshot's effects, handed over by the app: the ways of getting one taken. The steps only — how long to
/// wait and what counts as taken are the flow's own rules.
/// </summary>
/// <param name="Sharp">Ask the presenting copy of the room to take one and yield the file it sent; null where
/// there is no room to ask.</param>
/// <param name="OwnCopy">What this room itself can grab, once asking has gone unheard or been refused -
/// null where there is nothing at hand to grab.</param>
/// <param name="Stage">Write the bytes out somewhere the protocol can send them from.</param>
/// <param name="Commit">Present the staged file and yield the chat item for it.</param>
public sealed record ScreenshotSteps(
    Func<Task<string?>>? Sharp,
    Func<Task<byte[]?>> OwnCopy,
    Func<byte[], Task<string>> Stage,
    Func<string, Task<ChatMessage>> Commit)
{
}

/// <summary>The common shape of taking a screenshot; only the platforms' frame grabbing varies.</summary>
public static class ScreenshotFlow
{
    /// <summary>
    /// How long the presenting copy has to say it accepted, and how long the taking may take after that.
    /// </summary>
    public static readonly TimeSpan AcceptTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Ask the room currently presenting to take and send back its screenshot.
    /// </summary>
    /// <returns>The file to fetch; null where the presenting copy declined, nothing came back in time, or
    /// the ask could not be delivered at all.</returns>
    public static async Task<string?> RequestSharpCopyAsync(
        ShotReplies replies, string requestId, string sharer,
        Func<Task> send, TimeProvider time)
    {
        // Registered before sending, so an answer that arrives while send is still running finds
        // its entry instead of being dropped as stray.
        var (accepted, ready) = replies.Expect(requestId, sharer);

        try { await send(); }
        catch (Exception) { replies.Forget(requestId); return null; } // couldn't be delivered: no one will answer

        // Forget removes the entry and completes both sources, so an answer arriving after this is
        // ignored.
        if (!await WithinAsync(accepted, AcceptTimeout, false, time)) { replies.Forget(requestId); return null; }

        var fileId = await WithinAsync<string?>(ready, ReadyTimeout, null, time);
        // A decline has already settled and removed the entry, making Forget a no-op; it only
        // matters on timeout.
        if (fileId is null) { replies.Forget(requestId); }

        return fileId;
    }

    /// <summary>
    /// Take this room's screenshot and present it.
    /// </summary>
    /// <returns>The chat item commit yields - throws when there was no
    /// frame at hand here.</returns>
    public static async Task<ChatMessage> TakeAsync(ScreenshotSteps steps)
    {
        // The presenting copy's own grab first, wherever this device can ask for it; where it fails
        // or nothing comes back, this device's own frame is taken.
        if (steps.Sharp is { } fetchSharpFile)
        {
            string? sharpFileId;
            try { sharpFileId = await fetchSharpFile(); }
            catch (Exception) { sharpFileId = null; }

            if (sharpFileId is not null)
            {
                try { return await steps.Commit(sharpFileId); }
                catch (Exception) { /* couldn't be fetched after all: fall through to our own copy */ }
            }
        }

        // Reached when Sharp is null, yields nothing, throws, or its file fails to commit;
        // failures of Stage or the Commit below are not caught.
        var bytes = await steps.OwnCopy() ?? throw new InvalidOperationException("No frame to take a screenshot of");
        var fileId = await steps.Stage(bytes);

        return await steps.Commit(fileId);
    }

    private static async Task<T> WithinAsync<T>(Task<T> task, TimeSpan timeout, T fallback, TimeProvider time)
    {
        using var cancel = new CancellationTokenSource();
        // Timed on the given TimeProvider, so a fake clock can drive both timeouts.
        var ticks = Task.Delay(timeout, time, cancel.Token);
        if (await Task.WhenAny(task, ticks) != task) { return fallback; }
        cancel.Cancel(); // the task completed in time; stop the timer before disposing the CTS

        // Already complete, so this does not wait; a faulted task rethrows here rather than
        // yielding the fallback.
        return await task;
    }
}
