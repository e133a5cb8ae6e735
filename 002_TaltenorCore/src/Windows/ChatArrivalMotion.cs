using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <summary>
/// The arrival motion of new thread rows: each fades in while sliding into place and coming into
/// focus from a blur that clears as it settles.
/// </summary>
public static class ChatArrivalMotion
{
    /// <summary>The slide's distance, in points (40).</summary>
    public const double Slide = 40;

    /// <summary>The fade's length, in seconds (.28).</summary>
    public const double FadeSeconds = 0.28;

    /// <summary>The slide's length, in seconds (.38).</summary>
    public const double SlideSeconds = 0.38;

    /// <summary>The blur's radius at the start of the move, in points (6).</summary>
    public const double BlurRadius = 6;

    /// <summary>Seconds a new row waits before it moves: .04 to let the layout settle, plus .07 for
    /// each row ahead of it among those arriving together.</summary>
    /// <param name="order">The row's place among the rows arriving together, from 0.</param>
    public static double Delay(int order) => 0.04 + 0.07 * order;

    /// <summary>The blur's standard deviation at the start, scaled for the screen.</summary>
    public static double BlurSigma =>
        ShadowFalloff.GaussianSigmaPerRadius(MacRendering.Screen) * BlurRadius;

    /// <summary>How far past its layout box a row's blurred painting may reach.</summary>
    public static double BlurReach =>
        Math.Ceiling(3.2 * BlurSigma + 2);
}
