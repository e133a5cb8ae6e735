namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Bubble shot state machine and timing.
/// </summary>
public static class BubbleShotRules
{
    /// <summary>The countdown begins at this value and ticks down one per <see cref="Tick"/>.</summary>
    public const int CountdownFrom = 3;
    /// <summary>Time between countdown ticks.</summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
    /// <summary>Settle delay.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(1400);
    /// <summary>Frame wait delay.</summary>
    public static readonly TimeSpan FrameWait = TimeSpan.FromMilliseconds(800);

    /// <summary>Pure transition function: given a state and an event, returns the next state.</summary>
    public static BubbleShotState Reduce(BubbleShotState state, BubbleShotEvent @event) =>
        (state, @event) switch
        {
            (_, BubbleShotEvent.Start) => new BubbleShotState.Countdown(CountdownFrom),
            (BubbleShotState.Countdown countdown, BubbleShotEvent.Tick) =>
                countdown.Remaining > 1
                    ? new BubbleShotState.Countdown(countdown.Remaining - 1)
                    : state,
            (BubbleShotState.Countdown, BubbleShotEvent.Captured captured) =>
                new BubbleShotState.Review(captured.Shot, IsSaving: false, HasFailed: false),
            (BubbleShotState.Countdown, BubbleShotEvent.CaptureFailed) =>
                new BubbleShotState.CaptureFailed(),
            (BubbleShotState.Review review, BubbleShotEvent.SaveStarted) =>
                new BubbleShotState.Review(review.Shot, IsSaving: true, HasFailed: false),
            (_, BubbleShotEvent.SaveSucceeded) => new BubbleShotState.Saved(),
            (BubbleShotState.Review review, BubbleShotEvent.SaveFailed) =>
                new BubbleShotState.Review(review.Shot, IsSaving: false, HasFailed: true),
            (_, BubbleShotEvent.Dismiss) => new BubbleShotState.Idle(),
            _ => state,
        };
}
