namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Where a bubble shot is. Pure data; transitions live in <see cref="BubbleShotRules"/>.
/// </summary>
public abstract record BubbleShotState
{
    public sealed record Idle : BubbleShotState;
    public sealed record Countdown(int Remaining) : BubbleShotState;
    public sealed record CaptureFailed : BubbleShotState;
    /// <summary>
    /// Save progress and failure are flags on Review rather than separate states, so the captured
    /// Shot stays alongside them.
    /// </summary>
    public sealed record Review(
        BubbleShot Shot,
        bool IsSaving,
        bool IsSaveFailed) : BubbleShotState
    {
        public BubbleShot Shot { get; init; } = Shot;
        public bool IsSaving { get; init; } = IsSaving;
        public bool IsSaveFailed { get; init; } = IsSaveFailed;
    }
    public sealed record Saved : BubbleShotState;
}
