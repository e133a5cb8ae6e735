/*
 * A fixed-height title bar row holding a transparent drag border and an optional centred title.
 * WindowFrame.Apply positions the border through Relayout and pushes theme colours through SetInk.
 * IsActive switches the title between the active and inactive ink. CssLine sets a text block's
 * font and line height, then offsets its top margin using the font size and line height.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Windows.Globalization.NumberFormatting;
using Windows.UI;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Taltenor.App.Windows;

public sealed class WindowTitleBar : Grid
{
    private readonly TextBlock? _title;

    private double _leadingInset;
    private bool   isActive;

    public WindowTitleBar(string? title, bool background)
    {
        Height = WindowFrame.TitleBarHeight;
        VerticalAlignment = VerticalAlignment.Top;
        Background = background ? WebPaint.Brush(Tokens.Colors.Bg) : null;

        // A transparent brush, unlike a null background, keeps the border hit-testable so it can
        // act as the drag area.
        DragRegion = new Border { Background = new SolidColorBrush(Colors.Transparent) };
        Children.Add(DragRegion);

        if (title is not null)
        {
            // The title ignores hit tests, so presses over it reach the drag border beneath.
            _title = new TextBlock
            {
                Text                = title,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Top,
                IsHitTestVisible    = false,
                TextTrimming        = TextTrimming.CharacterEllipsis,
                Foreground          = new SolidColorBrush(WindowFrame.Glyph),
            };
            CssLine(_title, 13, 700, 16, 8);
            _title.Margin = new Thickness(0, _title.Margin.Top - TaltenorFont.Nudge(13, 16), 0, 0);
            AutomationProperties.SetAccessibilityView(_title, AccessibilityView.Raw);
            Children.Add(_title);
        }
    }

    public Border DragRegion { get; }

    public double LeadingInset
    {
        get => _leadingInset;
        set
        {
            if (_leadingInset == value) return;
            _leadingInset = value;
            Relayout?.Invoke();
        }
    }

    internal Action? Relayout { get; set; }

    public TextBlock? Title => _title;

    /// <summary>
    /// Dark-theme defaults that apply until SetInk supplies the current theme's colours.
    /// </summary>
    private Color ActiveInk { get; set; } = WindowFrame.Glyph;
    private Color InactiveInk { get; set; } = WindowFrame.InactiveGlyph;

    public bool IsActive
    {
        get => isActive;
        set
        {
            isActive = value;
            if (_title is not null) _title.Foreground = new SolidColorBrush(value ? ActiveInk : InactiveInk);
        }
    }

    public void SetInk(Color active, Color inactive)
    {
        ActiveInk = active;
        InactiveInk = inactive;
        // Reassigning IsActive rebuilds the title brush with the new colours, because the setter
        // never checks for an unchanged value.
        IsActive = IsActive;
    }

    public static void CssLine(TextBlock text, double size, int weight, double lineHeight, double boxTop)
    {
        text.FontFamily                  = TaltenorFont.Family;
        text.FontSize                    = size;
        text.FontWeight                  = TaltenorFont.Weight(weight);
        text.LineStackingStrategy        = LineStackingStrategy.BlockLineHeight;
        text.LineHeight                  = lineHeight;
        // Text scaling is turned off so the fixed line height and margin stay in step with the
        // font size.
        text.IsTextScaleFactorEnabled    = false;
        // For CssLine(13, 700, 16, 8): glyphCenter is 8 + 0.329 × 13 ≈ 12.277 and inkCenter ≈
        // 11.859, so the top margin is about 8.418.
        var glyphCenter                  = lineHeight / 2 + 0.32899999999999996 * size;
        var inkCenter                    = lineHeight * 0.7412023460410557;
        text.Margin                      = new Thickness(0, boxTop + (glyphCenter - inkCenter), 0, 0);
    }
}
