namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// The scalar helpers the tonal decoder is built on, kept as Swift writes them so that every
/// comparison and every rounding direction holds exactly where the original makes one.
/// </summary>
internal static class SwiftMath {
    /// <summary>
    /// Fields are set here. Convert.ToSingle rounds Math.PI to the nearest float, and DistantPast
    /// is tick zero, the earliest value a DateTimeOffset holds.
    /// </summary>
    static SwiftMath() {
        FloatPi = Convert.ToSingle(Math.PI);
        DistantPast = new DateTimeOffset(0, TimeSpan.Zero);
    }
    /// <summary><c>Swift.max(x,y)</c>: <c>y</c> wins the ties.</summary>
    public static double Max(double x, double y) {
        // The test is negated so that a NaN in either argument returns x. A tie returns y, and 0.0
        // against -0.0 counts as a tie.
        if (!(y >= x)) {
            return x;
        }

        return y;
    }

    /// <summary><c>Swift.max(x,y)</c> for a pair of <c>Float</c>, the tie going to <c>y</c>.</summary>
    public static float Max(float x, float y) {
        // This is the same negated test as the double overload, so NaN gives x; keep the two in
        // step.
        if (!(y >= x)) {
            return x;
        }

        return y;
    }

    /// <summary><c>Swift.min(x,y)</c>: the comparison is strict, so <c>x</c> wins the ties.</summary>
    public static double Min(double x, double y) {
        // The test is negated the same way, so both a NaN in either argument and a tie return x.
        if (!(y < x)) {
            return x;
        }

        return y;
    }

    /// <summary><c>Swift.min(x,y)</c> for a pair of <c>Float</c>, the tie going to <c>x</c>.</summary>
    public static float Min(float x, float y) {
        if (!(y < x)) {
            return x;
        }

        return y;
    }

    /// <summary><c>Swift.min(x,y)</c> for a pair of <c>Int</c>.</summary>
    public static int Min(int x, int y) => y < x ? y : x;

    /// <summary><c>Swift.max(x,y)</c> for a pair of <c>Int</c>.</summary>
    public static int Max(int x, int y) => y >= x ? y : x;

    /// <summary>
    /// <c>Double.rounded()</c>, to the nearest whole number and a tied value to the one away from zero.
    /// </summary>
    public static double Rounded(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The same, on a <c>Float</c>.
    /// </summary>
    public static float Rounded(float value) => MathF.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// <c>Date.timeIntervalSince(_:)</c>, in seconds.
    /// </summary>
    public static double Seconds(DateTimeOffset now, DateTimeOffset since) => (now - since).TotalSeconds;

    /// <summary><c>Float.pi</c>.</summary>
    public static readonly float FloatPi;

    /// <summary>
    /// A date long before every claim, what Apple's <c>Date.distantPast</c> is, the offset being the
    /// one a <c>Date</c> keeps (none).
    /// </summary>
    public static readonly DateTimeOffset DistantPast;
}
