using Microsoft.UI;
using Microsoft.UI.Text;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

public enum MacFace
{
    Ui,
    Display,
    Mono,
    Nunito,
    Body,
    Rounded,
}

/// The web's text and surface primitives: one call per styled line, hairline or placeholder.
public static class WebSurfaces
{
    /// A line of text in the web's type scale and colour.
    public static TextBlock Text(string text, MacFace face, double size, TaltenorColor color, int weight = 400,
        bool wrap = false, double tracking = 0, bool italic = false)
    {
        // Unwrapped text ends in an ellipsis instead of clipping; wrapped text is never trimmed.
        var block = new TextBlock
        {
            Text = text,
            Foreground = WebPaint.Brush(color),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
        };
        // The face, size, weight and tracking all go through `TaltenorFont`, not the block's own
        // font properties.
        TaltenorFont.Apply(block, face, size, weight, tracking);
        return block;
    }

    /// The muted text an empty field shows; it never takes the pointer.
    public static TextBlock Placeholder(string text, double size)
    {
        var block = Text(text, MacFace.Ui, size, Web.InkMuted);
        // The placeholder sits over the field, so clicks must pass through to it.
        block.IsHitTestVisible = false;
        return block;
    }

    /// The half-point border the web draws inside cards and fields.
    public static ContinuousRectangle Hairline(double opacity, double radius) => new()
    {
        Radius = radius,
        Stroke = WebPaint.Brush(Web.Hairline(opacity)),
        StrokeThickness = Web.HairlineWidth,
        IsHitTestVisible = false,
    };
}
