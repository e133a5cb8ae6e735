/*
 * Extension methods that turn a control size into pixel measurements, and a button variant into
 * fill, label, edge and ring colours. In each size switch the final arm catches Lg and any other
 * value; for example, Sm, Md and Lg heights are 32, 40 and 48. In Fill, the final arm covers
 * Danger and any variant not named. Disabled state reaches each colour through the isEnabled
 * argument.
 */
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

using Color = Windows.UI.Color;
using Tokens = Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

/// <summary>Measurements for <see cref="WebControlSize"/>.</summary>
public static class WebControlSizes
{
    /// <summary>
    /// The discard arm gives Lg, or any value other than Sm and Md, a height of 48.
    /// </summary>
    public static double Height(this WebControlSize size) => size switch
    {
        WebControlSize.Sm => 32,
        WebControlSize.Md => 40,
        _ => 48,
    };

    /// <summary>
    /// FocusRing adds 4 to these values, so the rings come out at 15, 17 and 20.
    /// </summary>
    public static double Radius(this WebControlSize size) => size switch
    {
        WebControlSize.Sm => 11,
        WebControlSize.Md => 13,
        _ => 16,
    };

    public static double HorizontalPadding(this WebControlSize size) => size switch
    {
        WebControlSize.Sm => 12,
        WebControlSize.Md => 16,
        _ => 24,
    };

    /// <summary>The label face: 14px at Sm and Md, 18px at Lg.</summary>
    public static double FontSize(this WebControlSize size) => size == WebControlSize.Lg ? 18 : 14;

    public static double IconSize(this WebControlSize size) => size switch
    {
        WebControlSize.Sm => 16,
        WebControlSize.Md => 18,
        _ => 20,
    };
}

/// <summary>Fill, label colour and edge for <see cref="WebButtonVariant"/>.</summary>
public static class WebButtonVariants
{
    /// <summary>
    /// Fully transparent. A Ghost button shows this fill at rest and while disabled.
    /// </summary>
    private static readonly TaltenorColor Clear = new TaltenorColor(0, 0, 0, "#000000", 0, null);

    /// <summary>The background fill in its resting, hovered or disabled state.</summary>
    public static TaltenorColor Fill(this WebButtonVariant variant, bool isHovered, bool isEnabled) => variant switch
    {
        WebButtonVariant.Primary => !isEnabled ? Tokens.Colors.Hover
            : isHovered ? Tokens.Colors.DeepIndigo.Light : Tokens.Colors.DeepIndigo.Base,
        WebButtonVariant.Secondary => isHovered && isEnabled ? Tokens.Colors.Hover : Tokens.Colors.Elevated,
        WebButtonVariant.Ghost => isHovered && isEnabled ? Tokens.Colors.Elevated : Clear,
        WebButtonVariant.Champagne => !isEnabled ? Tokens.Colors.Hover
            : isHovered ? Tokens.Colors.Champagne.Light : Tokens.Colors.Champagne.Base,
        _ => !isEnabled ? Tokens.Colors.Hover : Tokens.Colors.Danger.Opacity(isHovered ? 0.88 : 1),
    };

    public static TaltenorColor Foreground(this WebButtonVariant variant, bool isHovered, bool isEnabled)
    {
        // Checked before the switch, so every variant shows the same disabled text colour.
        if (!isEnabled) return Tokens.Colors.Text.Disabled;
        return variant switch
        {
            WebButtonVariant.Ghost => isHovered ? Tokens.Colors.Text.Primary : Tokens.Colors.Text.Secondary,
            WebButtonVariant.Champagne => Tokens.Colors.Bg.OnLight(Tokens.Light.Text.Primary),
            WebButtonVariant.Primary or WebButtonVariant.Danger => Tokens.Colors.White,
            _ => Tokens.Colors.Text.Primary,
        };
    }

    /// <summary>
    /// Only an enabled Champagne button gets a visible edge; every other case gets a transparent
    /// colour.
    /// </summary>
    public static TaltenorColor Edge(this WebButtonVariant variant, bool isEnabled) =>
        variant is WebButtonVariant.Champagne && isEnabled
            ? new TaltenorColor(0, 0, 0, "transparent", 0, null).OnLight(Tokens.Light.Text.Primary)
            : new TaltenorColor(0, 0, 0, "transparent", 0, null);

    /// <summary>
    /// Danger buttons have a focus ring in their own colour, and every other variant uses the
    /// accent colour.
    /// </summary>
    public static TaltenorColor Ring(this WebButtonVariant variant) =>
        variant == WebButtonVariant.Danger ? Tokens.Colors.Danger : Tokens.Colors.Accent;
}
