using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Sharing;

// SwiftUI's `spring(response:dampingFraction:)` evaluated in closed form, and the
// settled value of a frame moving between two places under it. Pinning a share
// moves every frame's rectangle to a new one; a presentation out of the old
// rectangles captures the layout before the move, and this is what carries each
// one across while the screen still draws it.
public readonly record struct SwiftSpring(double Response, double DampingFraction)
{
    // The point below which the spring's remaining motion is taken as settled.
    public const double SettleTolerance = 0.0001;

    // The spring of a pin moving the stage: response 0.36, damping 0.9, a short,
    // easing overshoot.
    public static readonly SwiftSpring PinChange = new(Response: 0.36, DampingFraction: 0.9);

    /// <summary>
    /// Response is the period in seconds, so this is the angular frequency: for PinChange, 2π /
    /// 0.36 ≈ 17.45 per second.
    /// </summary>
    private double Stiffness => 2 * Math.PI / Response;

    // The spring's progress at a given time from its start — the value a frame
    // moves between the two rectangles by.
    public double Value(double seconds)
    {
        // Before the start the frame stays exactly at its old rectangle.
        if (seconds <= 0) return 0;
        double stiffness = Stiffness;
        double damping = DampingFraction;
        // At or above critical damping the oscillating form would take the square root of a
        // negative number, so the critically damped curve is used instead.
        if (damping >= 1)
        {
            return 1 - Math.Exp(-stiffness * seconds) * (1 + stiffness * seconds);
        }
        // For PinChange, 17.45 × √(1 − 0.81) ≈ 7.61 per second. The result can pass 1 briefly,
        // which is the overshoot Interpolate has to absorb.
        double dampedStiffness = stiffness * Math.Sqrt(1 - damping * damping);
        double decay = Math.Exp(-damping * stiffness * seconds);
        return 1 - decay * (
            Math.Cos(dampedStiffness * seconds)
            + damping * stiffness / dampedStiffness * Math.Sin(dampedStiffness * seconds));
    }

    // How long the spring takes to come within `SettleTolerance` of its stop.
    public TimeSpan SettleTime
    {
        get
        {
            double stiffness = Stiffness;
            // Capped below 1 so √(1 − d²) stays nonzero. PinChange settles in ln(2.294 / 0.0001) /
            // (0.9 × 17.45) ≈ 10.04 / 15.71 ≈ 0.64 s.
            double damping = Math.Min(DampingFraction, 0.999);
            return TimeSpan.FromSeconds(
                Math.Log(1 / Math.Sqrt(1 - damping * damping) / SettleTolerance) / (damping * stiffness));
        }
    }

    // A frame moving between two places: each edge moves linearly with the
    // progress, and the size is kept from going negative under an overshoot.
    public static CGRect Interpolate(CGRect from, CGRect to, double progress) =>
        new(
            X: from.X + (to.X - from.X) * progress,
            Y: from.Y + (to.Y - from.Y) * progress,
            Width: SwiftMath.Max(0, from.Width + (to.Width - from.Width) * progress),
            Height: SwiftMath.Max(0, from.Height + (to.Height - from.Height) * progress));
}
