using System;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Blur geometry: the Gaussian's sigma for a blur radius, and how far the blur reaches.
/// </summary>
public static class BlurMotion
{
    /// <summary>
    /// The Gaussian's sigma for a blur radius, scaled per radius for the screen's rendering.
    /// </summary>
    public static double Sigma(double radius) =>
        radius <= 0 ? 0 : ShadowFalloff.GaussianSigmaPerRadius(MacRendering.Screen) * radius;

    /// <summary>The distance beyond the bounds a blur can put paint down.</summary>
    public static double Reach(double radius) =>
        radius <= 0 ? 0 : Math.Ceiling(3.2 * Sigma(radius) + 2);
}
