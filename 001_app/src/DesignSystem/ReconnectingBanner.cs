/*
 * Builds a top-centred banner saying the connection is being restored: a translucent, shadowed
 * capsule with a faint warning outline, holding a blinking dot and a localized message. The
 * constructor picks the message from isRejoining, gives it to both the chip and the visible label,
 * then stacks capsules and row in draw order.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.Windows;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>The reconnecting banner: dot + text on a warning-ringed, shadowed capsule, top-centre.</summary>
public sealed class ReconnectingBanner : Grid
{
    public ReconnectingBanner(Localization l, bool isRejoining)
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;

        // True shows the rejoining message, false the connection-lost one.
        string text = isRejoining ? l["windowsApp.reconnecting.rejoining"]
                                  : l["windowsApp.reconnecting.connectionLost"];
        var chip = new TextElement { Text = text, IsLive = true };
        chip.Children.Add(new CapsuleShape
        {
            Fill = WebPaint.Brush(Web.BgSurface.Opacity(0.95)),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.4), 12, 0, 8),
        });
        // Added after the filled capsule, so this stroke-only outline draws on top of it.
        chip.Children.Add(new CapsuleShape
        {
            Stroke = WebPaint.Brush(Tokens.Colors.Warning.Opacity(0.4)),
            StrokeThickness = 1,
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(12, 6, 12, 6),
        };
        row.Children.Add(new BlinkingDot
        {
            Width = 8, Height = 8,
            Colour = Web.WarningText,
            DimOpacity = 0.35, Duration = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var label = WebSurfaces.Text(text, MacFace.Ui, 12, Web.Ink, 500);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        chip.Source = label;

        // Added last so the dot and label sit above both capsules.
        chip.Children.Add(row);
        Children.Add(chip);
    }
}
