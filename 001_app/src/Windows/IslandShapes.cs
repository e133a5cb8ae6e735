/*
 * Builds the island's small control visuals: a rounded fill shape, a ghost-button label drawn over
 * that shape, and a fold button that wraps a chevron in an IslandButton on the open layer. Every
 * call returns new elements.
 */
using winui = Microsoft.UI.Xaml.Controls;
using framework = Microsoft.UI.Xaml.FrameworkElement;
using media = Microsoft.UI.Xaml.Media;
using winuiColours = Microsoft.UI.Colors;
using winuiSolidColourBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Xaml;

namespace Taltenor.App.Windows;

/// <summary>The island's small control shapes.</summary>
internal static class IslandShapes
{
    /// <summary>A continuously-cornered rectangle with the given radius and fill.</summary>
    public static ContinuousRectangle Rounded(double radius, TaltenorColor fill) => new()
    {
        Radius = radius, Fill = WebPaint.Brush(fill),
    };
}

/// <summary>The ghost button's label: a 28pt pill with an optional 14pt glyph and a 12pt semibold title.</summary>
internal static class IslandGhostLabel
{
    /// <summary>
    /// The label grid is 28 tall, and its width follows the row plus 12 of margin on each side;
    /// with no glyph, only the title sits in the row.
    /// </summary>
    public static framework Make(string text, TaltenorIcon? glyph = null)
    {
        var row = new winui.StackPanel
        {
            Orientation = winui.Orientation.Horizontal, Spacing = 6,
            Margin = new(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        if (glyph is { } g)
            row.Children.Add(new IconView(g, 14) { Token = IslandStyle.Ink, VerticalAlignment = VerticalAlignment.Center });
        var title = IslandStyle.Silent(IslandStyle.Text(text, 12, IslandStyle.Ink, 600));
        title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(title);
        // The rounded shape is added before the row, so it draws behind the text.
        return new winui.Grid
        {
            Height = 28,
            Children =
            {
                IslandShapes.Rounded(11, IslandStyle.Control),
                row,
            },
        };
    }
}

/// <summary>The 26pt collapse trigger at a stream's top-left corner.</summary>
internal static class IslandFoldButton
{
    /// <summary>
    /// The transparent background makes the whole 26-by-26 square hit-testable, not just the glyph.
    /// The ring radius of 13 draws the focus ring at radius 15, and the tooltip and automation name
    /// come from the localized fold text.
    /// </summary>
    public static IslandButton Make(string eventId, IslandLayerEnvironment environment, Action action, bool isFirst = false) =>
        new(eventId, IslandModel.Layer.Open, environment,
            new winui.Grid
            {
                Width = 26, Height = 26, Background = new winuiSolidColourBrush(winuiColours.Transparent),
                Children =
                {
                    new IconView(TaltenorIcon.ChevronDown, 15) { Token = Tokens.Colors.Text.Secondary,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            action, isFirst, ringRadius: 13, accessibilityLabel: environment.Localization["room.island.fold"]);
}
