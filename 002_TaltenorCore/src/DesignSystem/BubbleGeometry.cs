namespace Taltenor.Core.DesignSystem;

/// <summary>
/// A radial gradient description.
/// </summary>
public sealed record RadialGradientSpec(
    IReadOnlyList<GradientStop> Stops,
    CGPoint Center,
    double StartRadius,
    double EndRadius);

/// <summary>
/// An angular gradient description.
/// </summary>
public sealed record AngularGradientSpec(IReadOnlyList<GradientStop> Stops, double AngleDegrees);

/// <summary>
/// The real bubble's presentation geometry, colour and gradient stop locations.
/// </summary>
public sealed record BubbleGeometry(double Size, double Hue)
{
    /// <summary>Fraction of the bubble diameter that becomes break-in blur.</summary>
    public const double SpeakingAuraPeakRatio = 0.213;

    /// <summary>The highest break-in aura inset, in points.</summary>
    public const double AuraMaximum = 60;

    /// <summary>The highlighted bubble's presentation state.</summary>
    public bool IsHighlighted { get; init; }

    /// <summary>The current-user break-in halo is present.</summary>
    public bool IsSpeaking { get; init; }

    /// <summary>The pulse phase applied while speaking.</summary>
    public double Pulse { get; init; }

    /// <summary>Outside-border presentation ring width.</summary>
    public double RingWidth => Math.Min(IsHighlighted ? Size * 0.018 : Size * 0.012, 8);

    /// <summary>Inset of the outer aura.</summary>
    public double AuraInset
    {
        get
        {
            // At Pulse 1 the ratio reaches 0.142 + 0.071 = 0.213, matching SpeakingAuraPeakRatio;
            // Size 200 swings from 28.4 to 42.6 points, and above about Size 282 the peak is held
            // at AuraMaximum.
            if (IsSpeaking) return Math.Min(Size * 0.142 + Pulse * Size * 0.071, AuraMaximum);
            return IsHighlighted ? Math.Min(Size * 0.083, 28) : Math.Min(Size * 0.036, 14);
        }
    }

    /// <summary>Aura colour alpha.</summary>
    public double AuraOpacity => IsSpeaking ? 0.55 + Pulse * 0.25 : 0.25;

    /// <summary>Aura colour.</summary>
    public TaltenorColor AuraColour => OKLCH.Color(0.75, 0.18, Hue).Opacity(AuraOpacity);

    /// <summary>Presentation ring gradient.</summary>
    public AngularGradientSpec RingGradient => new(
    [
        new(OKLCH.Color(0.75, 0.18, Hue), 0),
        new(OKLCH.Color(0.75, 0.18, Rotated(80)), 0.25),
        new(OKLCH.Color(0.70, 0.16, Rotated(160)), 0.5),
        new(OKLCH.Color(0.70, 0.16, Rotated(240)), 0.75),
        new(OKLCH.Color(0.75, 0.18, Hue), 1)
    ], Rotated(180));

    /// <summary>Radial fill gradient.</summary>
    public RadialGradientSpec FillGradient => new(
    [
        new(OKLCH.Color(0.78, 0.18, Hue), 0),
        new(OKLCH.Color(0.55, 0.14, Rotated(AuraMaximum)), 0.45),
        new(OKLCH.Color(0.35, 0.10, Rotated(220)), 1)
    ], new CGPoint(0.3, 0.25), 0, Size);

    /// <summary>Normal tile shadow.</summary>
    public TaltenorColor ShadowColour => IsSpeaking ? OKLCH.Color(0.70, 0.18, Hue).Opacity(0.4) : Web.TileChromeShadow;

    /// <summary>
    /// Colour-accurate shadow for a player using a pack-specific gradient. The no-aura shadow stays neutral.
    /// </summary>
    public TaltenorColor ShadowColourFor(Tokens.BubbleGradients.Paint gradient)
        => IsSpeaking ? BubbleGradient.Glow(gradient).Opacity(0.4) : Web.TileChromeShadow;

    public double ShadowRadius => IsSpeaking ? 10 : 8;

    public double ShadowOffset => IsSpeaking ? 6 : 4;

    /// <summary>Mute badge dimensions.</summary>
    public double MuteBadgeSize => Math.Max(16, Size * 0.224);

    /// <summary>
    /// Half the badge is subtracted so its centre sits Size * 0.146 in; Size 100 gives 14.6 - 11.2
    /// = 3.4, while small bubbles clamp to 0 instead of going negative.
    /// </summary>
    public double MuteBadgeInset => Math.Max(0, Size * 0.146 - MuteBadgeSize / 2);

    /// <summary>The deterministic stepped centre for this bubble size.</summary>
    public CGPoint MutedForYouSteppedCenter
    {
        get
        {
            // The point lies on the bubble's circle (centre r, r), 22.5° from its bottom point
            // toward x = 0; Size 100 gives about (30.9, 96.2).
            const double angle = Math.PI / 8;
            var r = Size / 2;
            return new CGPoint(r * (1 - Math.Sin(angle)), r * (1 + Math.Cos(angle)));
        }
    }

    public double MonogramFontSize => Size * 0.42;

    public double HandChipFontSize => Math.Max(13, Size * 0.18);

    public double StatusChipIconSize => Math.Max(12, Size * 0.14);

    public double TransientLabelFontSize => Math.Max(11, Size * 0.085);

    public double ReactionFontSize => Size * 0.55;

    public double ShareLinkGlyphSize => Math.Max(16, Size * 0.17);

    public double ShareLinkTitleFontSize => Math.Max(11, Size * 0.085);

    public double ShareLinkUrlFontSize => Math.Max(8, Size * 0.055);

    public double ShareLinkCaptionFontSize => Math.Max(8, Size * 0.05);

    public double ShareLinkPadding => Size * 0.08;

    public double ShareLinkSpacing => Size * 0.025;

    public CGSize ShareLinkChipPadding => new(Size * 0.05, Size * 0.018);

    /// <summary>
    /// The % operator keeps the dividend's sign, so results stay within 0..360 only while Hue is
    /// non-negative.
    /// </summary>
    private double Rotated(double degrees) => (Hue + degrees) % 360;
}

/// <summary>
/// Pure bubble-name typography.
/// </summary>
public static class BubbleNameText
{
    public static double FontSize(string name, double bubble)
    {
        // Counts text elements so a combined emoji counts once; the floor of 1 keeps an empty name
        // from dividing by zero.
        var length = Math.Max(1, new System.Globalization.StringInfo(name).LengthInTextElements);
        var upper = Math.Max(1, bubble - 20);
        // Equals 4 * upper / length; bubble 120 with an 8-element name gives 50, so the 12-point
        // proportional size wins.
        var width = 2 * upper / (0.5 * length);
        var proportional = bubble * 0.100;
        return Math.Min(30, Math.Max(10, Math.Min(proportional, width)));
    }
}
