/*
 * Closed set of capture states: the private constructor admits only the nested records as
 * subclasses, and IsActive is false only for Idle.
 */
namespace Taltenor.Core.CallKitCore;

public abstract record BubbleShotState
{
    private BubbleShotState()
    {
    }

    public bool IsActive => this is not Idle;

    public sealed record Idle : BubbleShotState;

    public sealed record Countdown(int Remaining) : BubbleShotState;

    public sealed record Review(BubbleShot Shot, bool IsSaving, bool HasFailed) : BubbleShotState;

    public sealed record Saved : BubbleShotState;

    public sealed record CaptureFailed : BubbleShotState;
}
