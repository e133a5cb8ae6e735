using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Windows.UI;

namespace Taltenor.App.Updates;

/// A TextBlock whose glyphs sit centred in their line box, where the web places them rather than where XAML does.
internal static class UpdateText
{
    /// The UI face's ascent and descent over its em.
    private const double Ascent = 1.011;

    private const double Descent = 0.353;

    public static TextBlock Make(string text, double size, int weight, double lineHeight, Color colour,
        bool wraps = false)
    {
        var block = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(colour),
            TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wraps ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        TaltenorFont.Apply(block, MacFace.Ui, size, weight);
        block.LineHeight = lineHeight;

        var half = (lineHeight - (Ascent + Descent) * size) / 2;
        // The web baseline sits at half the leftover leading plus the ascent, and XAML puts it at
        // the ascent's share of the line height. With size 14 and lineHeight 20, the shift is
        // 0.452 + 14.154 - 14.824 = -0.218.
        var shiftDip = half + Ascent * size - Ascent / (Ascent + Descent) * lineHeight;
        // Shifts below a thousandth of a DIP get no transform at all.
        if (Math.Abs(shiftDip) >= 0.001)
        {
            block.RenderTransform = new TranslateTransform { Y = shiftDip };
        }

        return block;
    }
}
