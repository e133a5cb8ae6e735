using global::Windows.Foundation;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Media;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A bubble's linear-gradient brush, shared by its face and its fallback disc.
///
/// CSS interpolates <c>linear-gradient</c> stops in gamma-encoded sRGB, while WinUI's default interpolates in
/// linear scRGB, whose midrange reads darker; this brush interpolates in sRGB to match the web.
/// </summary>
public static class BubblePaint
{
    /// <summary>The font a bubble's emoji face is set in.</summary>
    public static readonly FontFamily EmojiFont = new("Segoe UI Emoji");

    public static LinearGradientBrush Linear(BubbleGradients.Paint paint)
    {
        // The gradient runs left to right across the middle, in coordinates relative to the filled
        // shape.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0.5),
            EndPoint = new Point(1, 0.5),
            // Interpolate in gamma-encoded sRGB, as CSS does, rather than in linear light.
            ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation,
        };
        // Stops are added in the paint's order, and their offsets are the stop locations as given.
        foreach (var stop in paint.Stops)
            brush.GradientStops.Add(new GradientStop
            {
                Color = WebPaint.Color(stop.Color),
                Offset = stop.Location,
            });
        return brush;
    }
}
