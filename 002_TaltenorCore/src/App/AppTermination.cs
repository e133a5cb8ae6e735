namespace Taltenor.Core.App;

public sealed class AppTermination
{
    /// <summary>Long enough to leave the call, short enough that a hung call cannot
    /// hold the quit.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    public required Func<bool> IsInCall { get; init; }

    public required Func<bool> HasPendingTokenWork { get; init; }

    public required Func<Task> LeaveCall { get; init; }

    public required Action DisconnectPresence { get; init; }

    public required Func<TimeSpan, Task> SettleSession { get; init; }

    public TimeProvider Time { get; init; } = TimeProvider.System;

    /// <summary>
    /// Leaves the room before anything tears down, bounded by Limit, disconnects
    /// presence, then settles the in-flight token work within Limit.
    /// The caller exits after this returns either way.
    /// </summary>
    public async Task RunAsync()
    {
        // Read once, so the skip check and the leave decision see the same value.
        bool inCall = IsInCall();
        // With no call and no token work in flight there is nothing to settle.
        if (!inCall && !HasPendingTokenWork())
        {
            DisconnectPresence();
            return;
        }

        // LeaveCall is timed here rather than trusted to come back quickly.
        if (inCall)
        {
            await WithinLimitAsync(LeaveCall);
        }

        // Runs even when the leave timed out or failed.
        DisconnectPresence();

        // This await is not timed here. SettleSession gets Limit and must keep to it itself.
        await SettleSession(Limit);
    }

    async Task WithinLimitAsync(Func<Task> work)
    {
        Task leave;
        try
        {
            // A synchronous throw from work is caught here, before anything is awaited.
            leave = work();
        }
        catch (Exception error)
        {
            Log.Call("leave on quit failed: " + error.GetType().Name);
            return;
        }

        // Runs on Time, so a substituted TimeProvider decides when the timeout fires.
        Task timeout = Task.Delay(Limit, Time);
        // After a timeout the leave task is left running, and a later fault from it is not logged.
        if (await Task.WhenAny(leave, timeout) != leave)
        {
            Log.Call($"leave on quit did not finish within {Limit.TotalSeconds:0} s; quitting anyway");
            return;
        }

        if (leave.IsFaulted)
        {
            Log.Call("leave on quit failed: " + leave.Exception!.InnerException?.GetType().Name);
        }
    }
}
