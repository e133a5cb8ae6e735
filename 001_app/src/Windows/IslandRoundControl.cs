/*
 * Builds the content of a 26-by-26 round control: a filled circle with a centred 14-size glyph,
 * returned for a caller to place inside a button.
 */
using winui = Microsoft.UI.Xaml.Controls;
using framework = Microsoft.UI.Xaml.FrameworkElement;
using media = Microsoft.UI.Xaml.Media;
using shapes = Microsoft.UI.Xaml.Shapes;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml;

namespace Taltenor.App.Windows;

/// <summary>The 26pt circular symbol button: a filled circle with a 14pt glyph.</summary>
internal static class IslandRoundControl
{
    /// <summary>
    /// isOn switches both the circle's fill (ControlOn or Control) and the glyph's token (Icon or
    /// Title).
    /// </summary>
    public static framework Make(TaltenorIcon glyph, bool isOn = false) => new winui.Grid
    {
        Width = 26, Height = 26,
        Children =
        {
            new shapes.Ellipse { Fill = WebPaint.Brush(isOn ? IslandStyle.ControlOn : IslandStyle.Control) },
            new IconView(glyph, 14) { Token = isOn ? IslandStyle.Icon : IslandStyle.Title,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        },
    };
}
