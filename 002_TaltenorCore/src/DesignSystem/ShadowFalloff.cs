namespace Taltenor.Core.DesignSystem;

/// <summary>
/// How a shadow's radius spreads: a shadow of radius r is a Gaussian blur whose standard deviation
/// is half of r (the Core Animation and Core Graphics convention the designs were made under),
/// and it is painted out to three standard deviations, past which nothing shows.
/// </summary>
public static class ShadowFalloff
{
    /// <summary>The Gaussian's standard deviation per point of shadow radius.</summary>
    public static double GaussianSigmaPerRadius(MacRendering rendering) => 0.5;

    /// <summary>How far past its caster a shadow reaches, in radii.</summary>
    public static double ReachInRadii(MacRendering rendering) => 3 * GaussianSigmaPerRadius(rendering);
}
