using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <summary>
/// The glide the thread uses to show a message that has arrived below the visible range: the
/// scroll offset animates to the bottom over a quarter second, so the new message is seen
/// settling into place rather than snapping into frame - a fast start that decelerates into the
/// bottom edge.
/// </summary>
public static class ChatScrollGlide
{
    /// <summary>Seconds the glide takes (.24).</summary>
    public const double Seconds = 0.24;

    /// <summary>The glide's timing curve.</summary>
    public static readonly CubicCurve Curve = new(0, 0, 0.58, 1);

    /// <summary>
    /// The offset at a moment of the glide - between the start and the target, shaped by the curve.
    /// </summary>
    /// <param name="from">The offset the glide starts from - where the reader was.</param>
    /// <param name="to">The offset it ends on - the bottom.</param>
    /// <param name="elapsed">Seconds into the glide.</param>
    public static double Offset(double from, double to, double elapsed) =>
        from + (to - from) * CubicTiming.Progress(Curve, elapsed / Seconds);

    /// <summary>Whether the glide has nothing left to move at this moment - the animation can
    /// be retired.</summary>
    public static bool IsDone(double elapsed) => elapsed >= Seconds;
}
