namespace Taltenor.Core.DesignSystem;

/// <summary>A drop shadow.</summary>
public readonly record struct ShadowSpec(
    TaltenorColor Color,
    double Radius,
    double X = 0,
    double Y = 0)
{
    /// <summary>A shadow extended beyond its caster's bounds on every side by this much
    /// before its own falloff: zero.</summary>
    public double Spread => 0;

    /// <summary>
    /// Snapshot captures negate the vertical offset; every other rendering takes it as given.
    /// </summary>
    public CGPoint Offset(MacRendering rendering) =>
        rendering == MacRendering.SnapshotCapture ? new CGPoint(X, -Y) : new CGPoint(X, Y);

    /// <summary>
    /// Reach and sigma both scale linearly with Radius, so both are zero at radius 0.
    /// </summary>
    public double Reach(MacRendering rendering) =>
        ShadowFalloff.ReachInRadii(rendering) * Radius;

    public double GaussianSigma(MacRendering rendering) => ShadowFalloff.GaussianSigmaPerRadius(rendering) * Radius;

    /// <summary>What a shadow cast here has, when its shape is its fill's alpha: the colour's
    /// alpha multiplied by the fill's, squared for a snapshot capture.</summary>
    public ShadowSpec CastBy(TaltenorColor fill, MacRendering rendering) => this with
    {
        Color = Color.Opacity(rendering == MacRendering.SnapshotCapture ? fill.Alpha * fill.Alpha : fill.Alpha),
    };
}
