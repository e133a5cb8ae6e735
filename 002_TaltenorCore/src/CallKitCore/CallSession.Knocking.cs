using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Observation;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.Presence;
using Taltenor.Core.Sharing;
using Taltenor.Core.Devices;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// One meeting from joining until leaving. Knocking happens here.
/// </summary>
public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    public enum AnnouncementPriority { Medium, High }

    /// <summary>What a knock at the door has come to so far.</summary>
    public enum KnockAnswer { Asking, Unanswered, Admitted, Denied }

    /// <summary>Knocks, then keeps knocking from time to time and joins as soon as a token for the room is granted.</summary>
    private async Task KnockLoopAsync(string roomId, CancellationTokenSource loop)
    {
        // A null answer counts as not present here; later knocks keep the previous value instead.
        bool present = (await KnockAsync(roomId)).GetValueOrDefault();
        // Cancelled during the first knock: no knocking state is entered at all.
        if (loop.IsCancellationRequested) return;
        EnterKnocking(present ? KnockAnswer.Asking : KnockAnswer.Unanswered, roomId);

        int atDoor = 0;
        bool answered = false;
        while (!loop.IsCancellationRequested)
        {
            // Every round waits first, so the first token request comes 6 seconds after the knock.
            await SleepAsync(TimeSpan.FromSeconds(6), loop.Token);
            if (loop.IsCancellationRequested) break;

            // Knocks again only while the schedule allows it, no unanswered verdict has been given
            // yet, and the room is still awaited.
            if (KnockSchedule.ShouldKnockAgain(atDoor) && !answered && IsAwaitingAnAnswer(roomId))
            {
                // A null result keeps the last known presence rather than flipping it to
                // unanswered.
                present = (await KnockAsync(roomId)).GetValueOrDefault(present);
                Answer(present ? KnockAnswer.Asking : KnockAnswer.Unanswered, roomId);
            }
            // Checked with the count before it is incremented. Once this fires, no further knocks
            // are sent.
            if (SaysUnanswered(atDoor))
            {
                Answer(KnockAnswer.Unanswered, roomId);
                answered = true;
            }
            atDoor++;

            LiveKitGrant grant;
            try { grant = await TimedGrantAsync(() => Api.LivekitTokenAsync(roomId)); }
            catch (Exception)
            {
                // A failed token request is not final: the loop waits a round and asks again.
                continue;
            }
            if (loop.IsCancellationRequested) break;

            // Cleared only if it still refers to this loop, so a newer loop set in the meantime
            // survives.
            if (ReferenceEquals(_knockLoop, loop)) _knockLoop = null;
            // The loop ends after the first grant, whatever the connect does.
            await Try(() => ConnectAsync(grant, null));
            break;
        }
    }

    /// <summary>
    /// Brings a connection back after an unintentional interruption.
    ///
    /// Runs in a task of its own. The reconnect is waiting for LiveKit—which
    /// may be exactly what is down—, and that should not hold the notification
    /// or the observer that announced the disconnection.
    /// </summary>
    private async Task RejoinAsync(string roomId, LocalInputs? inputs, CancellationTokenSource loop)
    {
        var backoff = new ReconnectBackoff();
        while (!loop.IsCancellationRequested)
        {
            // The backoff delay comes before every attempt, the first included.
            await SleepAsync(TimeSpan.FromSeconds(backoff.NextDelay()), loop.Token);
            if (loop.IsCancellationRequested) return;

            LiveKitGrant grant;
            try { grant = await TimedGrantAsync(() => Api.LivekitTokenAsync(roomId)); }
            catch (Exception ex)
            {
                // Could not be told whether the room is gone. Try again: the
                // alternative is to abandon a meeting over one expired token,
                // which is what this is here to prevent.
                Log.Call($"rejoin: no token: {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            try
            {
                // Consumed by the next connect, and only for it: if the task is torn
                // down in between, this must not be the one to inherit them.
                if (!loop.IsCancellationRequested) _pendingInputs = inputs;
                await ConnectAsync(grant, null);
            }
            catch (Exception ex)
            {
                Log.Call($"rejoin: connect failed: {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            // Cleared only on a successful connect; a cancelled rejoin returns without touching
            // it.
            IsRejoining = false;
            return;
        }
    }

    /// <summary>The room's server id once it is known, or <c>null</c> when <paramref name="waitingUpTo"/> seconds pass or the wait is cancelled first.</summary>
    private async Task<string?> WaitForRoomSidAsync(double waitingUpTo, CancellationToken cancellationToken)
    {
        // Measured on the injected clock, so tests can move time.
        var deadline = _time.GetUtcNow().AddSeconds(waitingUpTo);
        while (true)
        {
            var sid = _room.Sid;
            if (!string.IsNullOrEmpty(sid)) return sid;
            if (_time.GetUtcNow() >= deadline || cancellationToken.IsCancellationRequested) return null;
            // Polls every 250 ms. A sleep that reports false ends the wait with null.
            if (!await SleepAsync(TimeSpan.FromMilliseconds(250), cancellationToken)) return null;
        }
    }
}
