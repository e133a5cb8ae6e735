/*
 * Defines the update window's two fixed colour sets and the colours of its default button. The
 * dark set takes several entries from shared design tokens through WebPaint.Color, while the light
 * set is written out as literal RGB values; For picks one by a flag. The default-button colours
 * come from the DeepIndigo token family on each access and do not change with the theme.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Windows.UI;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Updates;

/// <summary>The update window's palette: the web palette, plus a default-button colour set of its own — the dialog's
/// buttons use the publisher accent rather than a regular control's colours.</summary>
internal sealed record UpdatePalette(
    bool IsDark,
    Color Background,
    Color Band,
    Color BandLine,
    Color Ink,
    Color Sub,
    Color Notes,
    Color NotesEdge,
    Color Secondary,
    Color SecondaryHover,
    Color Ring,
    Color Track,
    Color Bar,
    Color BoxEdge,
    Color BoxHover,
    Color BoxPressed,
    Color Glyph,
    Color GlyphDisabled)
{
    /// <summary>
    /// Packs 0xRRGGBB into a Color; byte casts keep the low eight bits of each shifted channel, and
    /// alpha from 0 to 1 is scaled to 255 with halves rounded away from zero, e.g. 0.06 gives 15.3,
    /// so 15, and 0.365 gives 93.075, so 93.
    /// </summary>
    private static Color Rgb(uint rgb, double alpha = 1.0)
    {
        return Color.FromArgb(
            (byte)Math.Round(alpha * 255, MidpointRounding.AwayFromZero),
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>
    /// Every token colour in this record goes through WebPaint.Color.
    /// </summary>
    private static Color Token(TaltenorColor colour)
    {
        return WebPaint.Color(colour);
    }

    /// <summary>
    /// Only the dark set uses tokens; BandLine and NotesEdge are white at low alpha over the
    /// background.
    /// </summary>
    public static readonly UpdatePalette Dark = new(
        IsDark: true,
        Background: Token(Colors.Bg),
        Band: Token(Colors.Surface),
        BandLine: Rgb(0xFFFFFF, 0.06),
        Ink: Rgb(0xFFFFFF),
        Sub: Rgb(0xB6BDC9),
        Notes: Token(Colors.Surface),
        NotesEdge: Rgb(0xFFFFFF, 0.05),
        Secondary: Token(Colors.Elevated),
        SecondaryHover: Token(Colors.Hover),
        Ring: Token(Colors.Accent),
        Track: Token(Colors.Hover),
        Bar: Token(Colors.Accent),
        BoxEdge: Rgb(0x7B8494),
        BoxHover: Token(Colors.Hover),
        BoxPressed: Token(Colors.Elevated),
        Glyph: Rgb(0xFFFFFF),
        GlyphDisabled: Rgb(0xFFFFFF, 0.365));

    /// <summary>
    /// Several values repeat across entries: Band and Notes share one, as do Ring and Bar, and
    /// Track, SecondaryHover and BoxHover.
    /// </summary>
    public static readonly UpdatePalette Light = new(
        IsDark: false,
        Background: Rgb(0xFCF9F3),
        Band: Rgb(0xF5F1E9),
        BandLine: Rgb(0x0F1115, 0.08),
        Ink: Rgb(0x0F1115),
        Sub: Rgb(0x292D33),
        Notes: Rgb(0xF5F1E9),
        NotesEdge: Rgb(0x0F1115, 0.06),
        Secondary: Rgb(0xECE7DF),
        SecondaryHover: Rgb(0xE8E4DC),
        Ring: Rgb(0x404DBA),
        Track: Rgb(0xE8E4DC),
        Bar: Rgb(0x404DBA),
        BoxEdge: Rgb(0x7B8494),
        BoxHover: Rgb(0xE8E4DC),
        BoxPressed: Rgb(0xECE7DF),
        Glyph: Rgb(0x000000, 0.894),
        GlyphDisabled: Rgb(0x000000, 0.361));

    /// <summary>
    /// Returns one of the two shared instances rather than building a new one.
    /// </summary>
    public static UpdatePalette For(bool dark)
    {
        return dark ? Dark : Light;
    }

    /// <summary>
    /// Not members of either palette, so the same in both themes.
    /// </summary>
    public static Color Default
    {
        get => Token(Colors.DeepIndigo.Base);
    }

    public static Color DefaultHover
    {
        get => Token(Colors.DeepIndigo.Light);
    }

    public static Color DefaultPressed
    {
        get => Token(Colors.DeepIndigo.Dark);
    }

    public static Color OnDefault
    {
        // Text on the default button is opaque white.
        get => Rgb(0xFFFFFF);
    }
}
