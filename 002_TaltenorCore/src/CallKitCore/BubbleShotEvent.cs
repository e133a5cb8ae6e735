namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Inputs to <see cref="BubbleShotRules.Reduce"/>. Every state transition in the
/// bubble shot flows through one of these.
/// </summary>
public abstract record BubbleShotEvent
{
    /// <summary>
    /// Only Captured carries data; the other cases have no fields, so any two instances of one case
    /// compare equal.
    /// </summary>
    public sealed record Start : BubbleShotEvent;
    public sealed record Tick : BubbleShotEvent;
    public sealed record Captured(BubbleShot Shot) : BubbleShotEvent;
    public sealed record CaptureFailed : BubbleShotEvent;
    public sealed record SaveStarted : BubbleShotEvent;
    public sealed record SaveSucceeded : BubbleShotEvent;
    public sealed record SaveFailed : BubbleShotEvent;
    public sealed record Dismiss : BubbleShotEvent;
}
