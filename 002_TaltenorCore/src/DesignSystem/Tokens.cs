/*
 * Defines a fixed palette and layout vocabulary as static values. It holds colors made from red,
 * green and blue fractions with a CSS-style text form and an opacity, gradient paints built from
 * ordered color stops plus an ink color, four-number curves, and numeric constants for timings,
 * sizes and corner radii. Nothing here changes or needs calls in a set order: each static readonly
 * value is created once, when its nested class is first initialized, and every reader then shares
 * it. Several dark colors carry a second component set equal to the matching entry in Light, so
 * one token holds both shades.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Design tokens: colors, gradient paints, motion curves, durations, sizes and corner radii.
/// </summary>
public static class Tokens
{
    /// <summary>
    /// Each color's channel fractions are the 0–255 values in its text form divided by 255. For Bg,
    /// 0x0F is 15 and 15 / 255 ≈ 0.058824, and 0x11 is 17, giving 0.066667. The fifth argument
    /// repeats the opacity written in the text. The sixth is either null or a second set of three
    /// fractions, text and opacity.
    /// </summary>
    public static class Colors
    {

        /// <summary>
        /// The second component set here is #FCF9F3, the same value as Light.Bg. Surface, Elevated,
        /// Hover and Accent pair with their Light counterparts in the same way, so the two sides
        /// stay equal only if both are edited together.
        /// </summary>
        public static readonly TaltenorColor Bg = new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, new TaltenorColor.Components(0.988235, 0.976471, 0.952941, "#FCF9F3", 1.0));
        public static readonly TaltenorColor Surface = new TaltenorColor(0.090196, 0.101961, 0.129412, "#171A21", 1.0, new TaltenorColor.Components(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0));
        public static readonly TaltenorColor Elevated = new TaltenorColor(0.117647, 0.133333, 0.168627, "#1E222B", 1.0, new TaltenorColor.Components(0.92549, 0.905882, 0.87451, "#ECE7DF", 1.0));
        public static readonly TaltenorColor Hover = new TaltenorColor(0.14902, 0.168627, 0.211765, "#262B36", 1.0, new TaltenorColor.Components(0.909804, 0.894118, 0.862745, "#E8E4DC", 1.0));
        /// <summary>
        /// Conversion example: 0x6E is 110 and 110 / 255 ≈ 0.431373, 0x7C is 124 giving 0.486275,
        /// and 0xFF gives exactly 1.0. The AccentTint entries reuse these three fractions at lower
        /// opacities.
        /// </summary>
        public static readonly TaltenorColor Accent = new TaltenorColor(0.431373, 0.486275, 1.0, "#6E7CFF", 1.0, new TaltenorColor.Components(0.25098, 0.301961, 0.729412, "#404DBA", 1.0));
        /// <summary>
        /// From here on, most colors pass null as the sixth argument, so they carry a single shade
        /// and no second component set.
        /// </summary>
        public static readonly TaltenorColor Indigo = new TaltenorColor(0.2, 0.203922, 0.627451, "#3334A0", 1.0, null);
        public static readonly TaltenorColor Burgundy = new TaltenorColor(0.301961, 0.023529, 0.109804, "#4D061C", 1.0, null);


        /// <summary>
        /// Ivory holds the same value as Light.Surface. The numbered Ivory variants keep its three
        /// fractions and change only the opacity, which appears both in the rgba text and as the
        /// fifth argument, so the two must be kept equal.
        /// </summary>
        public static readonly TaltenorColor Ivory = new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null);
        public static readonly TaltenorColor Ivory5 = new TaltenorColor(0.960784, 0.945098, 0.913725, "rgba(245, 241, 233, 0.05)", 0.05, null);
        public static readonly TaltenorColor Ivory6 = new TaltenorColor(0.960784, 0.945098, 0.913725, "rgba(245, 241, 233, 0.06)", 0.06, null);
        public static readonly TaltenorColor Ivory16 = new TaltenorColor(0.960784, 0.945098, 0.913725, "rgba(245, 241, 233, 0.16)", 0.16, null);
        public static readonly TaltenorColor Ivory18 = new TaltenorColor(0.960784, 0.945098, 0.913725, "rgba(245, 241, 233, 0.18)", 0.18, null);
        public static readonly TaltenorColor Ivory92 = new TaltenorColor(0.960784, 0.945098, 0.913725, "rgba(245, 241, 233, 0.915)", 0.915, null);


        /// <summary>
        /// Same channels as Cream.Base, #EFE3C8 (239, 227, 200), at opacity 0.1.
        /// </summary>
        public static readonly TaltenorColor Cream10 = new TaltenorColor(0.937255, 0.890196, 0.784314, "rgba(239, 227, 200, 0.1)", 0.1, null);

        /// <summary>
        /// The status colors are fully opaque single shades with no second set.
        /// </summary>
        public static readonly TaltenorColor Success = new TaltenorColor(0.239216, 0.862745, 0.592157, "#3DDC97", 1.0, null);
        public static readonly TaltenorColor Danger = new TaltenorColor(1.0, 0.352941, 0.403922, "#FF5A67", 1.0, null);
        public static readonly TaltenorColor Warning = new TaltenorColor(1.0, 0.721569, 0.301961, "#FFB84D", 1.0, null);
        public static readonly TaltenorColor Recording = new TaltenorColor(0.772549, 0.219608, 0.160784, "#C53829", 1.0, null);

        /// <summary>
        /// Glass and GlassStrong use Bg's dark channels at opacities 0.55 and 0.8. Their second
        /// sets use Bg's light shade #FCF9F3 at the same opacities, which equals Light.Glass and
        /// Light.GlassStrong.
        /// </summary>
        public static readonly TaltenorColor Glass = new TaltenorColor(0.058824, 0.066667, 0.082353, "rgba(15, 17, 21, 0.55)", 0.55, new TaltenorColor.Components(0.988235, 0.976471, 0.952941, "rgba(252, 249, 243, 0.55)", 0.55));
        public static readonly TaltenorColor GlassStrong = new TaltenorColor(0.058824, 0.066667, 0.082353, "rgba(15, 17, 21, 0.8)", 0.8, new TaltenorColor.Components(0.988235, 0.976471, 0.952941, "rgba(252, 249, 243, 0.8)", 0.8));
        /// <summary>
        /// CheckEdge and SpinnerTrack are pure white at opacities 0.32 and 0.28.
        /// </summary>
        public static readonly TaltenorColor CheckEdge = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.32)", 0.32, null);
        public static readonly TaltenorColor SpinnerTrack = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.28)", 0.28, null);
        public static readonly TaltenorColor WorkspaceMark = new TaltenorColor(0.168627, 0.188235, 0.25098, "#2B3040", 1.0, null);

        /// <summary>
        /// The number in each White name is the opacity in hundredths: White5 is 0.05 and White30
        /// is 0.3. The Tile, Tray and Island groups below repeat some of these values as separate
        /// objects, so changing one here does not change them.
        /// </summary>
        public static readonly TaltenorColor White5 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.05)", 0.05, null);
        public static readonly TaltenorColor White6 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.06)", 0.06, null);
        public static readonly TaltenorColor White7 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.07)", 0.07, null);
        public static readonly TaltenorColor White8 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.08)", 0.08, null);
        public static readonly TaltenorColor White10 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.1)", 0.1, null);
        public static readonly TaltenorColor White12 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.12)", 0.12, null);
        public static readonly TaltenorColor White14 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.14)", 0.14, null);
        public static readonly TaltenorColor White30 = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.3)", 0.3, null);


        public static readonly TaltenorColor Silver = new TaltenorColor(0.788235, 0.819608, 0.870588, "#C9D1DE", 1.0, null);


        public static readonly TaltenorColor Graphite = new TaltenorColor(0.082353, 0.094118, 0.121569, "#15181F", 1.0, null);
        public static readonly TaltenorColor Onyx = new TaltenorColor(0.07451, 0.086275, 0.109804, "#13161C", 1.0, null);
        public static readonly TaltenorColor Gunmetal = new TaltenorColor(0.133333, 0.14902, 0.184314, "#22262F", 1.0, null);
        public static readonly TaltenorColor Pewter = new TaltenorColor(0.541176, 0.576471, 0.639216, "#8A93A3", 1.0, null);
        public static readonly TaltenorColor Platinum = new TaltenorColor(0.776471, 0.8, 0.847059, "#C6CCD8", 1.0, null);
        public static readonly TaltenorColor Iron = new TaltenorColor(0.305882, 0.337255, 0.407843, "#4E5668", 1.0, null);
        public static readonly TaltenorColor Rose = new TaltenorColor(0.992157, 0.643137, 0.686275, "#FDA4AF", 1.0, null);
        public static readonly TaltenorColor Cyan = new TaltenorColor(0.0, 0.803922, 0.854902, "#00CDDA", 1.0, null);
        public static readonly TaltenorColor Lavender = new TaltenorColor(0.682353, 0.588235, 1.0, "#AE96FF", 1.0, null);
        public static readonly TaltenorColor Pink = new TaltenorColor(0.964706, 0.482353, 0.819608, "#F67BD1", 1.0, null);
        public static readonly TaltenorColor Black = new TaltenorColor(0.0, 0.0, 0.0, "#000000", 1.0, null);
        public static readonly TaltenorColor White = new TaltenorColor(1.0, 1.0, 1.0, "#FFFFFF", 1.0, null);


        public static readonly TaltenorColor Bronze = new TaltenorColor(0.490196, 0.376471, 0.129412, "#7D6021", 1.0, null);
        public static readonly TaltenorColor Charcoal = new TaltenorColor(0.2, 0.227451, 0.278431, "#333A47", 1.0, null);
        public static readonly TaltenorColor Steel = new TaltenorColor(0.286275, 0.317647, 0.368627, "#49515E", 1.0, null);
        public static readonly TaltenorColor Orchid = new TaltenorColor(0.580392, 0.309804, 0.482353, "#944F7B", 1.0, null);
        public static readonly TaltenorColor Emerald = new TaltenorColor(0.015686, 0.411765, 0.262745, "#046943", 1.0, null);
        public static readonly TaltenorColor Crimson = new TaltenorColor(0.768627, 0.098039, 0.223529, "#C41939", 1.0, null);
        public static readonly TaltenorColor Ochre = new TaltenorColor(0.482353, 0.313725, 0.0, "#7B5000", 1.0, null);
        public static readonly TaltenorColor Petrol = new TaltenorColor(0.0, 0.435294, 0.545098, "#006F8B", 1.0, null);
        public static readonly TaltenorColor Amethyst = new TaltenorColor(0.513725, 0.317647, 0.639216, "#8351A3", 1.0, null);
        public static readonly TaltenorColor Mulberry = new TaltenorColor(0.627451, 0.266667, 0.529412, "#A04487", 1.0, null);
        /// <summary>
        /// Storm holds the same value as Text.Muted's first shade, #7B8494, but as a separate
        /// object with no second set.
        /// </summary>
        public static readonly TaltenorColor Storm = new TaltenorColor(0.482353, 0.517647, 0.580392, "#7B8494", 1.0, null);
        public static readonly TaltenorColor Flint = new TaltenorColor(0.372549, 0.403922, 0.454902, "#5F6774", 1.0, null);
        public static readonly TaltenorColor Soot = new TaltenorColor(0.101961, 0.113725, 0.141176, "#1A1D24", 1.0, null);
        public static readonly TaltenorColor Khaki = new TaltenorColor(0.784314, 0.705882, 0.54902, "#C8B48C", 1.0, null);

        /// <summary>
        /// Each shade family is a nested class with Base, Light and Dark fields. DeepIndigo.Base
        /// #1C437B is also the first stop of DeepIndigoLilac and DeepIndigoLilacIvory, but those
        /// paints write it out as a new object rather than referring to this field.
        /// </summary>
        public static class DeepIndigo
        {
            public static readonly TaltenorColor Base = new TaltenorColor(0.109804, 0.262745, 0.482353, "#1C437B", 1.0, null);
            public static readonly TaltenorColor Light = new TaltenorColor(0.2, 0.337255, 0.533333, "#335688", 1.0, null);
            public static readonly TaltenorColor Dark = new TaltenorColor(0.094118, 0.223529, 0.411765, "#183969", 1.0, null);
        }

        /// <summary>
        /// Wine.Base #830B3F reappears as the first stop of WineChampagneIvory, and Champagne.Base
        /// #D4BB86 reappears as the first stop of ChampagneLilac and the middle stop of
        /// WineChampagneIvory.
        /// </summary>
        public static class Wine
        {
            public static readonly TaltenorColor Base = new TaltenorColor(0.513725, 0.043137, 0.247059, "#830B3F", 1.0, null);
            public static readonly TaltenorColor Light = new TaltenorColor(0.560784, 0.137255, 0.321569, "#8F2352", 1.0, null);
            public static readonly TaltenorColor Dark = new TaltenorColor(0.435294, 0.035294, 0.211765, "#6F0936", 1.0, null);
        }

        public static class Champagne
        {
            public static readonly TaltenorColor Base = new TaltenorColor(0.831373, 0.733333, 0.52549, "#D4BB86", 1.0, null);
            public static readonly TaltenorColor Light = new TaltenorColor(0.847059, 0.760784, 0.572549, "#D8C292", 1.0, null);
            public static readonly TaltenorColor Dark = new TaltenorColor(0.705882, 0.623529, 0.447059, "#B49F72", 1.0, null);
        }

        public static class Cream
        {
            public static readonly TaltenorColor Base = new TaltenorColor(0.937255, 0.890196, 0.784314, "#EFE3C8", 1.0, null);
            public static readonly TaltenorColor Light = new TaltenorColor(0.945098, 0.901961, 0.807843, "#F1E6CE", 1.0, null);
            public static readonly TaltenorColor Dark = new TaltenorColor(0.796078, 0.756863, 0.666667, "#CBC1AA", 1.0, null);
        }

        /// <summary>
        /// Three fixed shades named low, middle and high. This class defines no mapping from a
        /// value to a shade, so choosing one is left to code that reads these fields.
        /// </summary>
        public static class Likelihood
        {
            public static readonly TaltenorColor Low = new TaltenorColor(0.898039, 0.282353, 0.301961, "#E5484D", 1.0, null);
            public static readonly TaltenorColor Mid = new TaltenorColor(0.909804, 0.607843, 0.180392, "#E89B2E", 1.0, null);
            public static readonly TaltenorColor High = new TaltenorColor(0.117647, 0.619608, 0.388235, "#1E9E63", 1.0, null);
        }

        public static class Note
        {
            public static readonly TaltenorColor Approach = new TaltenorColor(0.298039, 0.788235, 0.941176, "#4CC9F0", 1.0, null);
            public static readonly TaltenorColor Ideas = new TaltenorColor(0.780392, 0.572549, 0.917647, "#C792EA", 1.0, null);
            public static readonly TaltenorColor Questions = new TaltenorColor(0.917647, 0.529412, 0.803922, "#EA87CD", 1.0, null);
        }

        /// <summary>
        /// Each text color pairs a dark shade with a second set equal to the matching Light.Text
        /// entry. Secondary and Muted differ in their first shade (#B6BDC9 and #7B8494) but share
        /// the second, #292D33.
        /// </summary>
        public static class Text
        {
            public static readonly TaltenorColor Primary = new TaltenorColor(1.0, 1.0, 1.0, "#FFFFFF", 1.0, new TaltenorColor.Components(0.058824, 0.066667, 0.082353, "#0F1115", 1.0));
            public static readonly TaltenorColor Secondary = new TaltenorColor(0.713725, 0.741176, 0.788235, "#B6BDC9", 1.0, new TaltenorColor.Components(0.160784, 0.176471, 0.2, "#292D33", 1.0));
            public static readonly TaltenorColor Muted = new TaltenorColor(0.482353, 0.517647, 0.580392, "#7B8494", 1.0, new TaltenorColor.Components(0.160784, 0.176471, 0.2, "#292D33", 1.0));
            /// <summary>
            /// Disabled's second set, #B6BDC9, is the same value as Secondary's first shade.
            /// </summary>
            public static readonly TaltenorColor Disabled = new TaltenorColor(0.360784, 0.392157, 0.447059, "#5C6472", 1.0, new TaltenorColor.Components(0.713725, 0.741176, 0.788235, "#B6BDC9", 1.0));
        }

        /// <summary>
        /// The Tile, Tray and Island groups are mostly white at low opacity. Tile.Fill equals
        /// White5, Tile.Divider and Tray.Chip equal White6, Island.Ring equals White7, Tray.Line
        /// equals White10, Island.Control equals White12 and Tray.Dashed equals White14, each as
        /// its own object.
        /// </summary>
        public static class Tile
        {
            public static readonly TaltenorColor Fill = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.05)", 0.05, null);
            public static readonly TaltenorColor Edge = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.09)", 0.09, null);
            public static readonly TaltenorColor Divider = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.06)", 0.06, null);
        }

        public static class Plan
        {
            public static readonly TaltenorColor Pro = new TaltenorColor(0.686275, 0.713725, 1.0, "#AFB6FF", 1.0, null);
            public static readonly TaltenorColor Ultra = new TaltenorColor(0.905882, 0.603922, 0.788235, "#E79AC9", 1.0, null);
        }

        /// <summary>
        /// Island.Fill is opaque black, the same value as Colors.Black.
        /// </summary>
        public static class Island
        {
            public static readonly TaltenorColor Fill = new TaltenorColor(0.0, 0.0, 0.0, "#000000", 1.0, null);
            public static readonly TaltenorColor InkSubtle = new TaltenorColor(0.603922, 0.639216, 0.698039, "#9AA3B2", 1.0, null);
            public static readonly TaltenorColor Ring = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.07)", 0.07, null);
            public static readonly TaltenorColor Ink = new TaltenorColor(0.894118, 0.909804, 0.941176, "#E4E8F0", 1.0, null);
            public static readonly TaltenorColor Control = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.12)", 0.12, null);
            public static readonly TaltenorColor ControlOff = new TaltenorColor(0.164706, 0.184314, 0.227451, "#2A2F3A", 1.0, null);
        }

        public static class Tray
        {
            /// <summary>
            /// Tray.Fill is a near-black at opacity 0.86: 12 / 255 ≈ 0.047059, 13 / 255 ≈ 0.05098
            /// and 18 / 255 ≈ 0.070588.
            /// </summary>
            public static readonly TaltenorColor Fill = new TaltenorColor(0.047059, 0.05098, 0.070588, "rgba(12, 13, 18, 0.86)", 0.86, null);
            public static readonly TaltenorColor Chip = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.06)", 0.06, null);
            public static readonly TaltenorColor Line = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.1)", 0.1, null);
            public static readonly TaltenorColor Pressed = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.24)", 0.24, null);
            public static readonly TaltenorColor Dashed = new TaltenorColor(1.0, 1.0, 1.0, "rgba(255, 255, 255, 0.14)", 0.14, null);
        }

        /// <summary>
        /// Every tint keeps Accent's dark-theme fractions and varies only the opacity, from 0.14
        /// for Percent14 up to 0.46 for Winner. None carries a second component set, so none
        /// follows Light.Accent's #404DBA.
        /// </summary>
        public static class AccentTint
        {
            public static readonly TaltenorColor Icon = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.18)", 0.18, null);
            public static readonly TaltenorColor Selected = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.22)", 0.22, null);
            public static readonly TaltenorColor Share = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.24)", 0.24, null);
            public static readonly TaltenorColor Part = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.32)", 0.32, null);
            public static readonly TaltenorColor Winner = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.46)", 0.46, null);
            public static readonly TaltenorColor Percent14 = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.14)", 0.14, null);
            public static readonly TaltenorColor Percent30 = new TaltenorColor(0.431373, 0.486275, 1.0, "rgba(110, 124, 255, 0.3)", 0.3, null);
        }
    }

    /// <summary>
    /// Light holds single-shade colors. Bg, Surface, Elevated, Hover, Accent, Glass, GlassStrong
    /// and the Text entries equal the second component sets of the same-named Colors fields, so
    /// keeping them equal means editing both places.
    /// </summary>
    public static class Light
    {

        public static readonly TaltenorColor Bg = new TaltenorColor(0.988235, 0.976471, 0.952941, "#FCF9F3", 1.0, null);
        public static readonly TaltenorColor Surface = new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null);
        public static readonly TaltenorColor Elevated = new TaltenorColor(0.92549, 0.905882, 0.87451, "#ECE7DF", 1.0, null);
        public static readonly TaltenorColor Hover = new TaltenorColor(0.909804, 0.894118, 0.862745, "#E8E4DC", 1.0, null);
        public static readonly TaltenorColor Accent = new TaltenorColor(0.25098, 0.301961, 0.729412, "#404DBA", 1.0, null);

        public static readonly TaltenorColor Glass = new TaltenorColor(0.988235, 0.976471, 0.952941, "rgba(252, 249, 243, 0.55)", 0.55, null);
        public static readonly TaltenorColor GlassStrong = new TaltenorColor(0.988235, 0.976471, 0.952941, "rgba(252, 249, 243, 0.8)", 0.8, null);

        /// <summary>
        /// The hairlines use Bg's dark channels (15, 17, 21) at opacities 0.08 and 0.04.
        /// </summary>
        public static readonly TaltenorColor Hairline = new TaltenorColor(0.058824, 0.066667, 0.082353, "rgba(15, 17, 21, 0.08)", 0.08, null);
        public static readonly TaltenorColor HairlineSoft = new TaltenorColor(0.058824, 0.066667, 0.082353, "rgba(15, 17, 21, 0.04)", 0.04, null);

        /// <summary>
        /// SurfaceCard holds the same value as Surface. SurfaceCardHover and SurfaceCardEmptyHover
        /// both hold #EFEBE3, so filled and empty cards share one hover shade.
        /// </summary>
        public static readonly TaltenorColor SurfaceCard = new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null);
        public static readonly TaltenorColor SurfaceCardHover = new TaltenorColor(0.937255, 0.921569, 0.890196, "#EFEBE3", 1.0, null);

        public static readonly TaltenorColor SurfaceCardEmpty = new TaltenorColor(0.941176, 0.92549, 0.894118, "#F0ECE4", 1.0, null);
        public static readonly TaltenorColor SurfaceCardEmptyHover = new TaltenorColor(0.937255, 0.921569, 0.890196, "#EFEBE3", 1.0, null);

        public static class Text
        {
            public static readonly TaltenorColor Primary = new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null);
            public static readonly TaltenorColor Secondary = new TaltenorColor(0.160784, 0.176471, 0.2, "#292D33", 1.0, null);
            /// <summary>
            /// Muted and Secondary hold the same value, #292D33, so these two roles cannot be told
            /// apart by color in the light set.
            /// </summary>
            public static readonly TaltenorColor Muted = new TaltenorColor(0.160784, 0.176471, 0.2, "#292D33", 1.0, null);
            public static readonly TaltenorColor Disabled = new TaltenorColor(0.713725, 0.741176, 0.788235, "#B6BDC9", 1.0, null);
        }
    }

    /// <summary>
    /// Each curve takes four numbers. EaseOut here and Easings.Grow pass the same four values
    /// (0.16, 1.0, 0.3, 1.0) as separate objects.
    /// </summary>
    public static class MotionCurves
    {
        public static readonly CubicCurve EaseOut = new CubicCurve(0.16, 1.0, 0.3, 1.0);
        public static readonly CubicCurve EaseIn = new CubicCurve(0.4, 0.0, 1.0, 1.0);
        public static readonly CubicCurve EaseInOut = new CubicCurve(0.65, 0.0, 0.35, 1.0);
    }

    /// <summary>
    /// SpringOut, Pop, Swap and Overshoot share their first, third and fourth numbers (0.34, 0.64,
    /// 1.0) and differ only in the second: 1.30 for Swap, 1.36 for SpringOut, 1.40 for Pop and 1.56
    /// for Overshoot. Emerge is the only curve here whose fourth number, 1.02, is above 1.0.
    /// </summary>
    public static class Easings
    {
        public static readonly CubicCurve SpringOut = new CubicCurve(0.34, 1.36, 0.64, 1.0);
        public static readonly CubicCurve Settle = new CubicCurve(0.32, 0.72, 0.0, 1.0);
        public static readonly CubicCurve Pop = new CubicCurve(0.34, 1.40, 0.64, 1.0);
        public static readonly CubicCurve Swap = new CubicCurve(0.34, 1.30, 0.64, 1.0);
        public static readonly CubicCurve Grow = new CubicCurve(0.16, 1.0, 0.3, 1.0);
        public static readonly CubicCurve Reveal = new CubicCurve(0.33, 1.0, 0.68, 1.0);
        /// <summary>
        /// Standard shares its first two numbers, 0.4 and 0.0, with MotionCurves.EaseIn and differs
        /// in the third, 0.2 against 1.0.
        /// </summary>
        public static readonly CubicCurve Standard = new CubicCurve(0.4, 0.0, 0.2, 1.0);
        public static readonly CubicCurve Emerge = new CubicCurve(0.2, 0.86, 0.26, 1.02);
        public static readonly CubicCurve Out = new CubicCurve(0.0, 0.0, 0.2, 1.0);
        public static readonly CubicCurve Emphasized = new CubicCurve(0.2, 0.0, 0.0, 1.0);
        public static readonly CubicCurve Overshoot = new CubicCurve(0.34, 1.56, 0.64, 1.0);
        public static readonly CubicCurve AssistantMove = new CubicCurve(0.22, 1.0, 0.36, 1.0);
    }

    /// <summary>
    /// A paint pairs an ordered list of color stops with an ink color. Every paint here runs its
    /// stops from location 0.0 to 1.0, with a middle stop at 0.5 when there are three.
    /// </summary>
    public static class BubbleGradients
    {
        /// <summary>
        /// As a record, Stop compares by value. Two stops are equal when their Locations match and
        /// their Colors match under TaltenorColor's own equality, and Paint.Equals depends on this
        /// through SequenceEqual.
        /// </summary>
        public sealed record Stop(TaltenorColor Color, double Location);

        /// <summary>
        /// Equality compares the stop list item by item. A default comparison of an IReadOnlyList
        /// field would compare only the list reference.
        /// </summary>
        public sealed class Paint : IEquatable<Paint>
        {
            /// <summary>
            /// The constructor stores the given list as is, without copying or checking it. Stops
            /// must not be null, because Equals and GetHashCode read it, and the caller must not
            /// change the list afterwards, since the paint holds that same list.
            /// </summary>
            public Paint(string id, IReadOnlyList<Stop> stops, TaltenorColor ink)
            {
                Id = id;
                Stops = stops;
                Ink = ink;
            }

            public string Id { get; }
            public IReadOnlyList<Stop> Stops { get; }
            /// <summary>
            /// Ink is separate from the stops. Five of the six paints use the dark #0F1115;
            /// DarkLilac, whose first stop is the dark #1E222B, uses the ivory #F5F1E9 instead.
            /// </summary>
            public TaltenorColor Ink { get; }

            /// <summary>
            /// Two paints are equal only when all three parts match. Id must match under ordinal
            /// string comparison, Ink under TaltenorColor's == operator, and the stop lists must
            /// have the same length with each pair of stops equal in order, so reversing a list
            /// makes the paints unequal. A null other returns false.
            /// </summary>
            public bool Equals(Paint? other) => other is not null
                && Id == other.Id
                && Ink == other.Ink
                && Stops.SequenceEqual(other.Stops);

            /// <summary>
            /// Any object that is not a Paint becomes null through the as cast, so it compares
            /// unequal.
            /// </summary>
            public override bool Equals(object? obj) => Equals(obj as Paint);

            /// <summary>
            /// The hash uses the stop count rather than the stops themselves. This stays consistent
            /// with Equals, because equal paints always have equal counts. Two paints that differ
            /// only in stop colors, with the same Id and Ink, therefore share a hash.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(Id, Ink, Stops.Count);

            /// <summary>
            /// String formatting of a paint yields its Id, for example deep-indigo-lilac.
            /// </summary>
            public override string ToString() => Id;
        }

        /// <summary>
        /// Each paint builds new TaltenorColor objects for its stops and ink instead of referring
        /// to the Colors fields, so a palette edit does not reach the paints.
        /// </summary>
        public static readonly Paint DeepIndigoLilac = new Paint("deep-indigo-lilac",
        [
            new Stop(new TaltenorColor(0.109804, 0.262745, 0.482353, "#1C437B", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.721569, 0.74902, 1.0, "#B8BFFF", 1.0, null), 1.0)
        ], new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null));

        public static readonly Paint ChampagneLilac = new Paint("champagne-lilac",
        [
            new Stop(new TaltenorColor(0.831373, 0.733333, 0.52549, "#D4BB86", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.721569, 0.74902, 1.0, "#B8BFFF", 1.0, null), 1.0)
        ], new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null));

        /// <summary>
        /// DarkLilac starts from Elevated's dark value #1E222B and is the one paint with ivory ink.
        /// </summary>
        public static readonly Paint DarkLilac = new Paint("dark-lilac",
        [
            new Stop(new TaltenorColor(0.117647, 0.133333, 0.168627, "#1E222B", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.721569, 0.74902, 1.0, "#B8BFFF", 1.0, null), 1.0)
        ], new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null));

        public static readonly Paint MutedIndigoChampagne = new Paint("muted-indigo-champagne",
        [
            new Stop(new TaltenorColor(0.164706, 0.290196, 0.470588, "#2A4A78", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.784314, 0.705882, 0.54902, "#C8B48C", 1.0, null), 1.0)
        ], new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null));

        /// <summary>
        /// Three stops blend from Wine.Base through Champagne.Base at 0.5 to Ivory at 1.0, each
        /// written out with its own values.
        /// </summary>
        public static readonly Paint WineChampagneIvory = new Paint("wine-champagne-ivory",
        [
            new Stop(new TaltenorColor(0.513725, 0.043137, 0.247059, "#830B3F", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.831373, 0.733333, 0.52549, "#D4BB86", 1.0, null), 0.5),
            new Stop(new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null), 1.0)
        ], new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null));

        public static readonly Paint DeepIndigoLilacIvory = new Paint("deep-indigo-lilac-ivory",
        [
            new Stop(new TaltenorColor(0.109804, 0.262745, 0.482353, "#1C437B", 1.0, null), 0.0),
            new Stop(new TaltenorColor(0.721569, 0.74902, 1.0, "#B8BFFF", 1.0, null), 0.5),
            new Stop(new TaltenorColor(0.960784, 0.945098, 0.913725, "#F5F1E9", 1.0, null), 1.0)
        ], new TaltenorColor(0.058824, 0.066667, 0.082353, "#0F1115", 1.0, null));

        /// <summary>
        /// All lists the six paints in declaration order. Static field initializers run in textual
        /// order, so this field must stay below the paints it names; placed above them, it would
        /// read them before they are set and hold nulls.
        /// </summary>
        public static readonly IReadOnlyList<Paint> All =
        [
            DeepIndigoLilac,
            ChampagneLilac,
            DarkLilac,
            MutedIndigoChampagne,
            WineChampagneIvory,
            DeepIndigoLilacIvory
        ];
    }

    /// <summary>
    /// These are const values, unlike the static readonly colors, so they are copied into each
    /// place that uses them. Code in another assembly picks up a changed value only after it is
    /// rebuilt. Fast, Base and Slow rise 0.12, 0.20 and 0.36.
    /// </summary>
    public static class MotionDurations
    {
        public const double Fast = 0.12;
        public const double Base = 0.20;
        public const double Slow = 0.36;
    }

    /// <summary>
    /// The sizes ascend: Compact 56, Normal 72 and Speaking 88 rise in steps of 16, then Expanded
    /// jumps to 160.
    /// </summary>
    public static class BubbleSizes
    {
        public const double Compact = 56.0;
        public const double Normal = 72.0;
        public const double Speaking = 88.0;
        public const double Expanded = 160.0;
    }

    /// <summary>
    /// Arrive and Move share 0.42, and Leave equals MotionDurations.Fast at 0.12. ArriveAfterMove,
    /// 0.24, is shorter than both, and MakeRoom and ArriveStagger both hold 0.06.
    /// </summary>
    public static class BubbleMotion
    {
        public const double Arrive = 0.42;
        public const double Move = 0.42;
        public const double Leave = 0.12;
        public const double MakeRoom = 0.06;
        public const double ArriveAfterMove = 0.24;
        public const double ArriveStagger = 0.06;
    }

    /// <summary>
    /// Open and Tray equal MotionDurations.Slow, 0.36, and Arrive matches BubbleMotion.Arrive,
    /// 0.42. DiscTurn, at 2.4, is over six times Open, and Swap and PollBar are both 0.60.
    /// </summary>
    public static class IslandMotion
    {
        public const double Open = 0.36;
        public const double Fold = 0.30;
        public const double Arrive = 0.42;
        public const double Swap = 0.60;
        public const double Tray = 0.36;
        public const double DiscTurn = 2.4;
        public const double PollBump = 0.41;
        public const double PollBar = 0.60;
    }

    /// <summary>
    /// On is about four times Off, 0.54 against 0.13. IdleAfter, at 5.0, is the largest value in
    /// any of the motion classes.
    /// </summary>
    public static class ChatMotion
    {
        public const double On = 0.54;
        public const double Off = 0.13;
        public const double ToFront = 0.38;
        public const double ToIdle = 0.36;
        public const double Arrival = 0.42;
        public const double HoverDwell = 0.15;
        public const double IdleAfter = 5.0;
        public const double OnStagger = 0.028;
        public const double ArrivalStagger = 0.07;
    }

    /// <summary>
    /// No sidebar value is above 0.13. FadeInDelay plus FadeIn is 0.05 + 0.07 = 0.12, just under
    /// Move at 0.13.
    /// </summary>
    public static class SidebarMotion
    {
        public const double Move = 0.13;
        public const double FadeOut = 0.04;
        public const double FadeIn = 0.07;
        public const double FadeInDelay = 0.05;
        public const double Fill = 0.10;
        public const double TipDelay = 0.10;
        public const double Lift = 0.06;
    }

    /// <summary>
    /// Height and Circle are equal at 36. TopFloating, 64, is four times Top, 16.
    /// </summary>
    public static class Island
    {
        public const double Height = 36.0;
        public const double Circle = 36.0;
        public const double Gap = 8.0;
        public const double Top = 16.0;
        public const double TopFloating = 64.0;
        public const double OpenPollWidth = 400.0;
        public const double FadeBlur = 6.0;
        public const double SwapFadeBlur = 5.0;
    }

    /// <summary>
    /// Edge, ThreadFade and ColumnMax are written as multiples of 16: 16 × 4.5 = 72, 16 × 4 = 64
    /// and 16 × 40 = 640, all evaluated as constants.
    /// </summary>
    public static class ChatSheet
    {
        /// <summary>
        /// 11.0 / 24.0 is computed in double and is about 0.458333; written with integers as 11 /
        /// 24, it would be 0. Applied to a width of 1200, the ratio gives 550.
        /// </summary>
        public const double WidthRatio = 11.0 / 24.0;
        public const double Edge = 16.0 * 4.5;
        public const double ThreadFade = 16.0 * 4.0;
        public const double ColumnMax = 16.0 * 40.0;
        public const double IdleShift = 116.0;
        public const double IdleOpacity = 0.20;
        public const double Blur = 32.0;
    }

    public static class ChatImageSizes
    {
        public const double MaxHeight = 500.0;
        public const double Min = 48.0;
    }

    public static class ChatGallery
    {
        public const double Gap = 4.0;
    }

    /// <summary>
    /// Band, 72, equals both BubbleSizes.Normal and ChatSheet.Edge, held as an independent
    /// constant.
    /// </summary>
    public static class FloatingQuickField
    {
        public const double Band = 72.0;
        public const double Width = 440.0;
    }

    public static class EventsTray
    {
        public const double GapAboveDock = 20.0;
    }

    /// <summary>
    /// Several names hold the same radius. Speech12, LinkField, SuggestionRow, BoardAction and
    /// NotesToast are all 12; Button, BoardCard and DateQuote are 16; Tray and PanelLg are 26.
    /// Changing one leaves the others unchanged.
    /// </summary>
    public static class Radii
    {

        public const double Speech18 = 18.0;
        public const double Speech12 = 12.0;
        /// <summary>
        /// Bubble, 999, is more than six times the largest BubbleSizes entry, 160, and Pill is 999
        /// × 16 = 15984. Both are far above half of any length in these tokens, the largest of
        /// which is ColumnMax at 640.
        /// </summary>
        public const double Bubble = 999.0;
        public const double Pill = 15984.0;
        public const double Panel = 24.0;
        public const double Card = 20.0;
        public const double Button = 16.0;
        public const double ButtonSm = 11.0;
        public const double ButtonMd = 13.0;
        public const double Input = 14.0;
        public const double Wash = 22.0;
        public const double WashSm = 18.0;
        public const double Chip = 10.0;
        public const double Tile = 9.0;
        public const double Check = 6.0;
        public const double MenuCheck = 5.0;
        public const double ChatGalleryTile = 4.0;
        public const double LinkField = 12.0;
        public const double SuggestionRow = 12.0;
        public const double BoardCard = 16.0;
        public const double BoardAction = 12.0;
        public const double ChipButton = 7.0;
        public const double IslandOpen = 30.0;
        public const double Tray = 26.0;
        public const double PanelLg = 26.0;
        public const double ReleasePlane = 28.0;
        public const double ReleaseShot = 10.0;
        public const double ReleaseShotLg = 14.0;
        public const double ProjectTile = 8.0;
        public const double NotesToast = 12.0;
        public const double TodoBox = 8.0;
        public const double DateCard = 28.0;
        public const double DateQuote = 16.0;
        public const double DateLoose = 18.0;
    }
}
