/*
 * Gathers web-facing colors, opacities, corner radii and text sizes, most built from OKLCH values
 * or Tokens entries with a second color passed through OnLight. Static readonly fields are
 * computed once, in declaration order, when the class is first used. The expression-bodied
 * properties build a fresh color on every read. InkAlpha and the Shadow overloads build two-part
 * colors: the first part is white or black at the requested opacity, and the second reuses the RGB
 * channels of Tokens.Light.Text.Primary.
 */
using System.Globalization;
namespace Taltenor.Core.DesignSystem;
public static class Web
{
    public static readonly TaltenorColor Accent300 = new(0.580392, 0.619608, 1.0, "#949EFF");
    public static readonly TaltenorColor Accent200 = new(0.721569, 0.74902, 1.0, "#B8BFFF");
    public static readonly TaltenorColor InkOnCard = OKLCH.Color(0.97, 0.005, 280).OnLight(Tokens.Light.Text.Primary);
    public static readonly TaltenorColor SurfaceDeep = OKLCH.Color(0.14, 0.012, 280);
    /// <summary>
    /// Uses the same OKLCH lightness, chroma and hue as SurfaceDeep, so the two colors start out
    /// equal.
    /// </summary>
    public static readonly TaltenorColor MessagePill = OKLCH.Color(0.14, 0.012, 280);

    public const double MessagePillOpacity = 0.94;
    public static readonly TaltenorColor RoomCard = OKLCH.Color(0.16, 0.012, 280).OnLight(Tokens.Light.SurfaceCard);
    public static readonly TaltenorColor RoomCardHover = OKLCH.Color(0.18, 0.014, 280).OnLight(Tokens.Light.SurfaceCardHover);
    public const double CardOverImageOpacity = 0.66;
    public const double CardOverImageHoverOpacity = 0.72;
    public const double CardOverImageLightOpacity = 0.915;
    /// <summary>
    /// Computed on each read; it takes RoomCard with 0.66 as the first opacity and 0.915 as the
    /// second.
    /// </summary>
    public static TaltenorColor CardOverImage => RoomCard.Opacity(CardOverImageOpacity, CardOverImageLightOpacity);
    /// <summary>
    /// Because this is a property, it reads CardOverImageHover only when called, after every static
    /// field is set, even though that field is declared further down. Turned into a readonly field,
    /// it would run before CardOverImageHover's initializer.
    /// </summary>
    public static TaltenorColor CardOverImageHoverFill => CardOverImageHover.Opacity(CardOverImageHoverOpacity, CardOverImageLightOpacity);
    public static readonly TaltenorColor CreateCard = OKLCH.Color(0.145, 0.012, 280).OnLight(Tokens.Light.SurfaceCardEmpty);
    public static readonly TaltenorColor CreateCardHover = OKLCH.Color(0.17, 0.012, 280).OnLight(Tokens.Light.SurfaceCardEmptyHover);
    /// <summary>
    /// CreateCard is passed through OnLight once more with Tokens.Light.SurfaceCard, then given the
    /// same opacity pair as CardOverImage.
    /// </summary>
    public static TaltenorColor CreateCardOverImage => CreateCard.OnLight(Tokens.Light.SurfaceCard).Opacity(CardOverImageOpacity, CardOverImageLightOpacity);
    public static readonly TaltenorColor CreateCardTitle = OKLCH.Color(0.58, 0.010, 280).OnLight(Tokens.Light.Text.Secondary);
    public static readonly TaltenorColor CreateCardTitleHover = OKLCH.Color(0.78, 0.010, 280).OnLight(Tokens.Light.Text.Primary);
    public static readonly TaltenorColor CreateCardPlus = OKLCH.Color(0.22, 0.016, 280).OnLight(Tokens.Light.Elevated);
    public static readonly TaltenorColor CreateCardPlusHover = OKLCH.Color(0.26, 0.018, 280).OnLight(Tokens.Light.Hover);
    public static readonly TaltenorColor OverflowChip = OKLCH.Color(0.24, 0.018, 280).OnLight(Tokens.Light.Elevated);
    public static readonly TaltenorColor CardOverImageHover = OKLCH.Color(0.20, 0.014, 280).OnLight(Tokens.Light.SurfaceCardHover);
    /// <summary>
    /// Same result as InkAlpha for the given opacity.
    /// </summary>
    public static TaltenorColor Hairline(double opacity) => InkAlpha(opacity);
    public static readonly TaltenorColor ChatSheet = OKLCH.Color(0.18, 0.012, 270);
    public const double ChatSheetOpacity = 0.82;
    public const double ChatSheetOverPictureOpacity = 0.74;
    public const double ChatSheetLightOpacity = 0.955;
    public static readonly TaltenorColor RecordingOnInk = new(0.666667, 0.196078, 0.14902, "#AA3226");
    /// <summary>
    /// The three scrim stops run top, middle and bottom; the HomeWash constants repeat the same
    /// three values.
    /// </summary>
    public const double HomeScrimTop = 0.46;
    public const double HomeScrimMiddle = 0.66;
    public const double HomeScrimBottom = 0.84;
    public const double HomeWashTop = 0.46;
    public const double HomeWashMiddle = 0.66;
    public const double HomeWashBottom = 0.84;
    public const double PillLightOpacity = 0.945;
    public const double DockLightOpacity = 0.78;
    public const double HairlineWidth = 0.5;
    public const double BorderOpacity = 0.05;
    public const double CardRadius = 18;
    public const double BtnSmRadius = 11;
    public const double BtnMdRadius = 13;
    public const double BtnRadius = 16;
    public const double LgRadius = 8;
    public static class Size
    {
        public const double Xs = 12;
        public const double Sm = 14;
        public const double Base = 16;
        public const double Lg = 18;
    }
    /// <summary>
    /// Takes an opacity and returns a two-part color. For example, 0.09 yields the texts "rgba(255,
    /// 255, 255, 0.09)" and "rgba(15, 17, 21, 0.09)", both at opacity 0.09.
    /// </summary>
    public static TaltenorColor InkAlpha(double opacity)
    {
        TaltenorColor lightInk = Tokens.Light.Text.Primary;
        // The invariant culture keeps a period as the decimal separator, so 0.5 prints as "0.5"
        // and not "0,5" under cultures that write decimals with commas.
        TaltenorColor darkSource = new TaltenorColor(1, 1, 1, string.Create(CultureInfo.InvariantCulture, $"rgba(255, 255, 255, {opacity})"), opacity, null);
        // The second part takes its channel values from Tokens.Light.Text.Primary, but its text is
        // the fixed rgba(15, 17, 21, …) string.
        return new TaltenorColor(darkSource, new TaltenorColor(lightInk.Red, lightInk.Green, lightInk.Blue, string.Create(CultureInfo.InvariantCulture, $"rgba(15, 17, 21, {opacity})"), opacity, null));
    }

    /// <summary>
    /// The second part's opacity is scaled by 0.3, so Shadow(0.5) gives 0.5 for the black part and
    /// 0.15 for the ink part.
    /// </summary>
    public static TaltenorColor Shadow(double opacity)
    {
        TaltenorColor darkSource = new TaltenorColor(0, 0, 0, "#000000", opacity, null);
        TaltenorColor lightInk = Tokens.Light.Text.Primary;
        return new TaltenorColor(darkSource, new TaltenorColor(lightInk.Red, lightInk.Green, lightInk.Blue, lightInk.Hex, opacity * 0.3, null));
    }

    /// <summary>
    /// With lightFull true, the OnLight argument is Tokens.Colors.Recording itself; otherwise it is
    /// RecordingOnInk. The second opacity is always fixed at 1, and only the first follows the dark
    /// argument.
    /// </summary>
    public static TaltenorColor RecordingFill(double dark, bool lightFull = false) =>
        Tokens.Colors.Recording.OnLight(lightFull ? Tokens.Colors.Recording : RecordingOnInk).Opacity(dark, 1);

    /// <summary>
    /// Through the single-value overload this gives 0.4 for the black part and about 0.12 for the
    /// ink part.
    /// </summary>
    public static TaltenorColor TileChromeShadow => Shadow(0.4);
    /// <summary>
    /// Unlike the single-value overload, this one uses the light opacity as given, with no 0.3
    /// scaling.
    /// </summary>
    public static TaltenorColor Shadow(double dark, double light)
    {
        TaltenorColor darkSource = new TaltenorColor(0, 0, 0, "#000000", dark, null);
        TaltenorColor lightInk = Tokens.Light.Text.Primary;
        return new TaltenorColor(darkSource, new TaltenorColor(lightInk.Red, lightInk.Green, lightInk.Blue, lightInk.Hex, light, null));
    }

    /// <summary>
    /// The light-side tile colors are ink at very low opacities: 0.017 for the tile fill, 0.021 for
    /// the composer, 0.09 for the edge and 0.06 for the divider.
    /// </summary>
    public static TaltenorColor TileFill => Tokens.Colors.Tile.Fill.OnLight(InkAlpha(0.017));
    public static TaltenorColor ComposerFill => Tokens.Colors.Tile.Fill.OnLight(InkAlpha(0.021));
    public static TaltenorColor TileEdge => Tokens.Colors.Tile.Edge.OnLight(InkAlpha(0.09));
    public static TaltenorColor TileDivider => Tokens.Colors.Tile.Divider.OnLight(InkAlpha(0.06));
    /// <summary>
    /// Here the light side is Tokens.Light.Surface at alpha 0.96 rather than an ink tint.
    /// </summary>
    public static TaltenorColor TrayFill => Tokens.Colors.Tray.Fill.OnLight(Tokens.Light.Surface.WithAlpha(0.96));

    public static TaltenorColor White(double opacity) => new(1, 1, 1, "#FFFFFF", opacity, null);
    /// <summary>
    /// All channels and the opacity are zero.
    /// </summary>
    public static readonly TaltenorColor Clear = new(0, 0, 0, "#00000000", 0, null);
    /// <summary>
    /// These aliases read Tokens.Colors again on every access instead of copying its values at
    /// startup.
    /// </summary>
    public static TaltenorColor Ink => Tokens.Colors.Text.Primary;
    public static TaltenorColor InkSubtle => Tokens.Colors.Text.Secondary;
    public static TaltenorColor InkMuted => Tokens.Colors.Text.Muted;
    public static TaltenorColor InkDisabled => Tokens.Colors.Text.Disabled;
    public static TaltenorColor Bg => Tokens.Colors.Bg;
    public static TaltenorColor BgSurface => Tokens.Colors.Surface;
    public static TaltenorColor BgElevated => Tokens.Colors.Elevated;
    public static TaltenorColor BgHover => Tokens.Colors.Hover;
    /// <summary>
    /// Each status text color pairs the base status token with a deeper named tone through OnLight.
    /// </summary>
    public static TaltenorColor DangerText => Tokens.Colors.Danger.OnLight(Tokens.Colors.Crimson);
    public static TaltenorColor SuccessText => Tokens.Colors.Success.OnLight(Tokens.Colors.Emerald);
    public static TaltenorColor WarningText => Tokens.Colors.Warning.OnLight(Tokens.Colors.Ochre);
    public static TaltenorColor ChampagneText => Tokens.Colors.Champagne.Base.OnLight(Tokens.Colors.Bronze);
    public static TaltenorColor IvoryText => Tokens.Colors.Ivory.OnLight(Tokens.Light.Text.Primary);
}
