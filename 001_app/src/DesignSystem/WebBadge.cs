/*
 * Draws a small label on a capsule, with both colours picked from a tone. Fill gives the
 * background and Ink gives the text colour. Adapt swaps each colour for its dark value when
 * keepsDark is set, so the badge keeps dark-mode colours in any theme.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

public sealed class WebBadge : Grid
{
    /// <summary>
    /// With <paramref name="keepsDark"/> the badge paints in its dark-mode
    /// colours whatever the theme.
    /// </summary>
    public WebBadge(string text, Tone tone = Tone.Neutral, bool keepsDark = false)
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        // The capsule is added first, so it sits behind the label in the grid.
        Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Adapt(Fill(tone), keepsDark)) });
        var label = WebSurfaces.Text(text, MacFace.Ui, 12, Adapt(Ink(tone), keepsDark), 500);
        label.Margin = new Thickness(8, 2, 8, 2);
        Children.Add(label);
    }

    public enum Tone { Neutral, Accent, Success, Danger, Warning }

    public static TaltenorColor Ink(Tone tone) => tone switch
    {
        Tone.Neutral => Web.InkSubtle,
        Tone.Accent => Colors.Accent,
        Tone.Success => Web.SuccessText,
        Tone.Danger => Web.DangerText,
        _ => Web.WarningText
    };

    private static TaltenorColor Hue(Tone tone) => tone switch
    {
        Tone.Accent => Colors.Accent,
        Tone.Success => Colors.Success,
        Tone.Danger => Colors.Danger,
        _ => Colors.Warning
    };

    /// <summary>
    /// Neutral uses the elevated background. Every other tone takes its Hue at 15% opacity, so
    /// Warning and any unlisted tone get the warning colour.
    /// </summary>
    public static TaltenorColor Fill(Tone tone) =>
        tone == Tone.Neutral
            ? Web.BgElevated
            : Hue(tone).Opacity(0.15);

    private static TaltenorColor Adapt(TaltenorColor colour, bool keepsDark) =>
        keepsDark ? colour.DarkValue : colour;
}
