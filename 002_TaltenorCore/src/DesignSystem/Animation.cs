namespace Taltenor.Core.DesignSystem;

/// <summary>
/// An animation, closed to the cases nested here.
/// </summary>
public abstract record Animation
{
    /// <summary>
    /// Private so only the records nested here can derive from Animation.
    /// </summary>
    private Animation()
    {
    }

    /// <summary>A cubic bezier and how long it runs.</summary>
    public sealed record TimingCurve(CubicCurve Points, double Duration) : Animation;
}
