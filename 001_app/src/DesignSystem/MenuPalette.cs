/*
 * Defines two fixed menu colour schemes, dark and light, each as twelve colours built mostly from
 * pure white or black with an alpha fraction, plus a near-opaque grey fill. For returns Light only
 * for MenuTheme.Light and Dark for every other value.
 */
using Microsoft.UI;
using Windows.UI;

namespace Taltenor.App.DesignSystem;

/// A menu colour scheme: tuned RGBA text and overlay greys, not theme-linear resources.
///
/// Each scheme is fixed and selected per instance.
public sealed record MenuPalette(
    Color Text, Color Secondary, Color Disabled, Color Hover, Color Pressed,
    Color Divider, Color Stroke, Color Fill, Color FocusOuter, Color FocusInner, Color Shadow, Color Tertiary)
{
    private static Color White(double alpha) => Color.FromArgb(Byte(alpha), 255, 255, 255);
    private static Color Black(double alpha) => Color.FromArgb(Byte(alpha), 0, 0, 0);
    /// <summary>
    /// Converts an alpha fraction to a 0–255 byte, rounding halves away from zero: 0.773 × 255 =
    /// 197.115 gives 197, and 0.5 × 255 = 127.5 gives 128.
    /// </summary>
    private static byte Byte(double alpha) => (byte)System.Math.Round(alpha * 255, System.MidpointRounding.AwayFromZero);

    public static readonly MenuPalette Dark = new(
        Colors.White, White(0.773), White(0.365), White(0.059), White(0.039),
        White(0.082), Black(0.200), Color.FromArgb(Byte(0.96), 0x2C, 0x2C, 0x2C),
        Colors.White, Black(0.702), Black(0.370), White(0.529));

    public static readonly MenuPalette Light = new(
        Black(0.894), Black(0.620), Black(0.361), Black(0.035), Black(0.024),
        Black(0.059), Black(0.059), Color.FromArgb(Byte(0.97), 0xF9, 0xF9, 0xF9),
        Black(0.894), White(0.702), Black(0.140), Black(0.447));

    /// <summary>
    /// Any theme value other than Light falls back to Dark.
    /// </summary>
    public static MenuPalette For(MenuTheme theme) => theme == MenuTheme.Light ? Light : Dark;
}
