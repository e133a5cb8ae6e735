using Taltenor.Core.CallKitCore;
using Taltenor.Core.Observation;

namespace Taltenor.Core.Drawing;

/// <summary>Takes a screenshot of the room's current screen share and posts it to the chat.</summary>
public sealed class ScreenshotCoordinator(
    TimeProvider? time = null,
    Func<string>? newRequestId = null) : ObservableObject
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// The default id is a new GUID as 32 hex digits, without hyphens.
    /// </summary>
    private readonly Func<string> _newRequestId = newRequestId ?? (() => Guid.NewGuid().ToString("N"));
    private readonly ScreenshotRequestLimiter _limiter = new(time ?? TimeProvider.System);
    private readonly ShotReplies _replies = new();
    private bool _working;

    /// <summary>Sends one shot-protocol payload to a participant.</summary>
    public Func<ScreenshotPayload, string, Task>? Send { get; set; }

    /// <summary>Whether a share is one of ours, and so not the room's to answer.</summary>
    public Func<string, bool>? IsOwnShare { get; set; }

    /// <summary>Our own last frame of one of our shares, for the source that would go						silent for the meeting; <c>null</c> while nothing of that share has painted.</summary>
    public Func<string, Task<byte[]?>>? OwnShareFrame { get; set; }

    /// <summary>Stages one completed frame, returning its attachment id.</summary>
    public Func<byte[], string?, Task<string>>? Stage { get; set; }

    /// <summary>Commits a staged frame into the Main Call chat.</summary>
    public Func<string, string, Task<ChatMessage>>? Commit { get; set; }

    /// <summary>Announces a committed screenshot after it has gone through Commit.</summary>
    public Func<ChatMessage, Task>? Announce { get; set; }

    /// <summary>Invoked when a screenshot is not posted, for a confirmation to say why.</summary>
    public Action? OnFailed { get; set; }

    /// <summary>Whether a screenshot is already being taken.</summary>
    public bool IsWorking { get => _working; private set => SetProperty(ref _working, value); }

    /// <summary>The replies still awaited for our own requests.</summary>
    internal ShotReplies Replies => _replies;

    /// <summary>Takes and posts a screenshot of <paramref name="target"/>.</summary>
    public async Task TakeAsync(ScreenshotTarget target)
    {
        // A second press while one is in flight is dropped, not queued.
        if (IsWorking)
        {
            return;
        }
        IsWorking = true;
        try
        {
            var chat = await ScreenshotFlow.TakeAsync(new ScreenshotSteps(
                // Our own share is not asked for a sharp copy; its own last frame is the backup.
                Sharp: target.IsOwn ? null : () => RequestSharpCopyAsync(target),
                OwnCopy: target.IsOwn ? () => OwnFrame(target.ShareId) : target.Backup ?? (() => Task.FromResult<byte[]?>(null)),
                Stage: png => Require(Stage)(png, null),
                Commit: fileId => Require(Commit)(fileId, target.Body)));
            // Announce is optional and runs only after Commit has returned the message.
            if (Announce is not null)
            {
                await Announce(chat);
            }
        }
        catch (Exception error)
        {
            // No path said a word before this: the presser saw a spinner that gave up and
            // nothing else, exactly what feeds a ticket that cannot answer why.
            App.Log.Share($"screenshot not posted: {error.GetType().Name}");
            // Any step's exception ends here, including "Not wired" from Require, so the presser
            // always hears why.
            OnFailed?.Invoke();
        }
        finally
        {
            // Cleared even after a failure, so the next press is not locked out.
            IsWorking = false;
        }
    }

    private Task<string> RequestSharpCopyAsync(ScreenshotTarget target)
    {
        // One id both registers the awaited reply and goes out in the Request, so the answer can
        // be matched to it.
        var requestId = _newRequestId();
        var send = Require(Send);
        return ScreenshotFlow.RequestSharpCopyAsync(
            _replies,
            requestId,
            target.SharerIdentity,
            () => send(new ScreenshotPayload.Request(requestId, target.ShareId), target.SharerIdentity),
            _time);
    }

    /// <summary>The most up-to-date frame of one of our own shares, staged untouched.</summary>
    private Task<byte[]?> OwnFrame(string shareId) =>
        OwnShareFrame is { } frame ? frame(shareId) : Task.FromResult<byte[]?>(null);

    /// <summary>Receives one shot-protocol payload addressed to this participant.</summary>
    public void Receive(ScreenshotPayload payload, string from)
    {
        if (payload is ScreenshotPayload.Request { } request)
        {
            // Not awaited, so Receive returns at once while the answer is staged.
            _ = AnswerAsync(request, from);
            return;
        }
        // Everything that is not a Request is a reply to one of our own requests.
        _replies.Handle(payload, from);
    }

    /// <summary>Stages the newest frame of one of our own shares for the presser and hands						it back as a Ready the presser can commit.</summary>
    /// <remarks>Refuses a share that is not ours and a presser the limiter turns away. The						staging is pinned to the presser, and every refusal still says something, so a						busy or failed share does not make the operator wait out the deadline.</remarks>
    internal async Task AnswerAsync(ScreenshotPayload.Request request, string presser)
    {
        // Send failures are swallowed, so a lost Accepted still goes on to stage and send Ready.
        // An unset Send drops every reply.
        async Task Reply(ScreenshotPayload payload)
        {
            try
            {
                if (Send is { } send)
                {
                    await send(payload, presser);
                }
            }
            catch
            {
                // A presser we cannot reach waits out its own deadline.
            }
        }

        // IsOwnShare unset counts as not ours. A refusal returns before the try, so Finish runs
        // only for a presser whose TryStart succeeded.
        if (IsOwnShare?.Invoke(request.ShareId) != true || !_limiter.TryStart(presser))
        {
            await Reply(new ScreenshotPayload.Failed(request.RequestId));
            return;
        }
        try
        {
            await Reply(new ScreenshotPayload.Accepted(request.RequestId));
            // A share that has not painted yet is answered with Failed.
            var png = await OwnFrame(request.ShareId) ?? throw new InvalidOperationException("No frame");
            // Staged for the presser, not for us.
            var fileId = await Require(Stage)(png, presser);
            await Reply(new ScreenshotPayload.Ready(request.RequestId, fileId));
        }
        catch (Exception error)
        {
            App.Log.Share($"screenshot for another participant failed: {error.GetType().Name}");
            await Reply(new ScreenshotPayload.Failed(request.RequestId));
        }
        finally
        {
            _limiter.Finish(presser);
        }
    }

    /// <summary>Forgets the previous meeting's questions.</summary>
    public void CallEnded() => _replies.Clear();

    /// <summary>
    /// An unset hook throws at the point of use rather than at construction.
    /// </summary>
    private static T Require<T>(T? hook) where T : class =>
        hook ?? throw new InvalidOperationException("Not wired");
}
