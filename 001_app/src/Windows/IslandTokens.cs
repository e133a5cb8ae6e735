using System.Collections.Generic;
using System;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Windows.UI.Text;

namespace Taltenor.App.Windows;

/// <summary>
/// The island's colours and text helpers — each colour a dark value with its
/// light-theme counterpart.
/// </summary>
static class IslandStyle
{
    public const double ShadowOpacity = 0.55;

    public static readonly TaltenorColor White = new(1, 1, 1, "#FFFFFF");

    /// <summary>The island's background.</summary>
    public static TaltenorColor Fill => Tokens.Colors.Island.Fill.OnLight(Tokens.Light.Bg);

    /// <summary>The edge ring — ink at 7% on light.</summary>
    public static TaltenorColor Edge => Tokens.Colors.Island.Ring.OnLight(Web.InkAlpha(0.07));
    public static TaltenorColor InkSubtle => Tokens.Colors.Island.InkSubtle.OnLight(Tokens.Light.Text.Secondary);
    public static TaltenorColor Ink => Tokens.Colors.Island.Ink.OnLight(Tokens.Light.Text.Primary);

    /// <summary>The titles that mark the island's blocks.</summary>
    public static TaltenorColor Title => Tokens.Colors.White.OnLight(Tokens.Light.Text.Primary);

    /// <summary>A button at rest, still visibly a button on a dark surface.</summary>
    public static TaltenorColor Control => Tokens.Colors.Island.Control.OnLight(Tokens.Light.SurfaceCardEmpty);

    /// <summary>Accent at 22% — a selected option reads as enabled-and-chosen rather than just beside the off state.</summary>
    public static TaltenorColor ControlOn => Tokens.Colors.AccentTint.Selected.OnLight(Tokens.Light.Accent.WithAlpha(0.22));

    /// <summary>The off state sits back from the row's base, so the on state is unmissable.</summary>
    public static TaltenorColor ControlOff => Tokens.Colors.Island.ControlOff.OnLight(Tokens.Light.Surface);
    public static TaltenorColor ControlOffEdge => Web.Clear.OnLight(Tokens.Light.Hover);

    /// <summary>A row's background — ink at 2.5% on light.</summary>
    public static TaltenorColor RowFill => Tokens.Colors.Island.Ring.OnLight(Web.InkAlpha(0.025));

    /// <summary>The selected person's row, tinted with the accent rather than lightened.</summary>
    public static TaltenorColor RowPicked => Tokens.Colors.AccentTint.Selected.OnLight(Tokens.Light.Accent.WithAlpha(0.044));

    /// <summary>A round radio that is off — a grey ring, transparent inside.</summary>
    public static TaltenorColor RadioOff => Tokens.Colors.Text.Disabled.OnLight(Tokens.Colors.Storm);

    /// <summary>A share bar's track — accent at 5% on light.</summary>
    public static TaltenorColor ShareBar => Tokens.Colors.AccentTint.Share.OnLight(Tokens.Light.Accent.WithAlpha(0.05));

    /// <summary>The winner's bar — accent at 9% on light.</summary>
    public static TaltenorColor WinnerBar => Tokens.Colors.AccentTint.Winner.OnLight(Tokens.Light.Accent.WithAlpha(0.09));

    /// <summary>The winner's radio.</summary>
    public static TaltenorColor Arc => Tokens.Colors.DeepIndigo.Base.OnLight(Tokens.Light.Accent);

    /// <summary>Time running short, as text.</summary>
    public static TaltenorColor Warning => Web.WarningText;

    /// <summary>A won result: the mark and its text are the same green.</summary>
    public static TaltenorColor Success => Tokens.Colors.Success.OnLight(Tokens.Colors.Emerald);

    /// <summary>The clock's ring and glyph while it runs.</summary>
    public static TaltenorColor Icon => Web.Accent200.OnLight(Tokens.Light.Accent);

    /// <summary>Secondary details on a result card.</summary>
    public static TaltenorColor Meta => Tokens.Colors.Text.Muted;

    public static TextBlock Text(
        string text, double size, TaltenorColor colour,
        int weight = 400, bool monospacedDigits = false, double tracking = 0)
    {
        // The text never wraps and sits at the left, so its width comes from its content unless a
        // caller constrains it.
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.NoWrap,
            Foreground = WebPaint.Brush(colour),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        TaltenorFont.Apply(block, MacFace.Body, size, weight, tracking);
        // Tabular numerals give every digit the same width, so a ticking number doesn't shift its
        // neighbours.
        if (monospacedDigits) Typography.SetNumeralAlignment(block, FontNumeralAlignment.Tabular);
        return block;
    }

    /// <summary>
    /// Pins a text block to its line box: sets the exact line height, shifts the text so
    /// its baseline lands at <paramref name="baseline"/>, and, for a positive
    /// <paramref name="spacing"/>, takes the extra height back off the bottom margin.
    /// </summary>
    public static void SetLine(TextBlock text, double lineHeight, double baseline, double spacing = 0)
    {
        // Spacing goes into the line height itself, so the baseline arithmetic below uses the
        // taller box.
        text.LineHeight = lineHeight + spacing;

        // The constant is the fraction of the line box that sits above the baseline. For a 20 line
        // height, a 15 baseline and no spacing, the text moves down by 15 − 14.824 ≈ 0.176.
        var shift = baseline - 0.7412023460410557 * text.LineHeight;
        // A shift too small to see gets no transform at all, and any earlier transform is cleared.
        text.RenderTransform = Math.Abs(shift) < 0.001 ? null : new TranslateTransform { Y = shift };

        // Zero or negative spacing leaves the margin as it is.
        if (spacing <= 0) return;
        // Pulling the bottom up by the spacing keeps the next element where the unspaced line
        // would have put it. The other three sides keep their values.
        text.Margin = new Thickness(text.Margin.Left, text.Margin.Top, text.Margin.Right, -spacing);
    }

    /// <summary>Decorative, and a timer's ticks would otherwise be read every second.</summary>
    public static TextBlock Silent(TextBlock text)
    {
        // Raw keeps the block out of the content and control views that assistive technology
        // reads.
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        return text;
    }

    public static StackPanel Row(double spacing, params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var item in items)
        {
            // So that items of different heights centre against one another rather
            // than hanging off the top of the row.
            if (item is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(item);
        }
        return row;
    }
}

/// <summary>
/// The state that one island layer's builders share, with words, buttons and stops collected as
/// they are created.
/// </summary>
sealed class IslandLayerEnvironment
{
    public bool IsActive { get; set; } = true;
    public bool ShowsWords { get; set; } = true;
    /// <summary>
    /// This is the base duration from which IslandWords.Show derives its delay and sharpen times.
    /// </summary>
    public double Morph { get; set; } = 0.3;

    /// <summary>Null while the bar stands alone, where the windows still fit their content.</summary>
    public double? LabelMax { get; set; }

    /// <summary>The width this layer's content is fitted to, rather than measured from.</summary>
    public double? FitWidth { get; set; }

    /// <summary>A single line rather than a message body's two.</summary>
    public bool Compact { get; set; }
    public IslandModel Model { get; set; }
    public Localization Localization { get; set; }

    /// <summary>The bar's, which every layer wears the same way.</summary>
    public IslandLabel Label { get; set; }

    /// <summary>The words that fade out when a box goes dark and back in with its content.</summary>
    public List<FrameworkElement> Words { get; } = [];
    public List<IslandButton> Buttons { get; } = [];
    public List<Control> Stops { get; } = [];
}

// The words on an island's box: a message, an eyebrow or a button's name — the text that
// goes dark when the box's colour does and comes back into its content, rather than fading
// into the wash. One place to register one, so that nothing is left showing after the
// box it belongs to has gone dark.
static class IslandWords
{
    public static FrameworkElement Wrap(IslandLayerEnvironment environment, FrameworkElement content)
    {
        var block = new SurfaceRedirect(content);
        // Registering the word here is what lets Show reach it later. A word that isn't listed is
        // never hidden.
        environment.Words.Add(block);
        // A word built while the box is dark starts hidden, so it doesn't flash before the next
        // Show.
        block.Opacity = environment.ShowsWords ? 1 : 0;
        return block;
    }

    /// <summary>
    /// Every registered word follows the same state, with no per-word choice.
    /// </summary>
    public static void Show(IslandLayerEnvironment environment, bool shown, bool animate)
    {
        foreach (var word in environment.Words)
        {
            var opacity = shown ? 1d : 0d;
            // Words added to the list by other means may not be wrapped, and those only fade.
            var blur = word as SurfaceRedirect;
            if (!animate)
            {
                word.Opacity = opacity;
                // Without animation the blur is set with no delay and no duration, so it matches
                // the opacity at once.
                if (blur != null) BlurFade.Blur(blur, shown, 5, 0, 0);
            }
            else
            {
                // A sharp read from the very leading edge is the letters floating into the
                // box around them — the first two thirds of the way there invisibly, and
                // the reveal over what is left.
                var duration = environment.Morph;
                // With the default Morph of 0.3, showing waits 0.201 and sharpens over 0.099.
                // Hiding waits 0.15 and then drops at once, since sharpen is 0.
                var delay = shown ? duration * 0.67 : duration * 0.5;
                var sharpen = shown ? duration * 0.33 : 0;
                IslandFade.To(word, opacity, delay, sharpen);
                if (blur != null) BlurFade.Blur(blur, shown, 5, delay, sharpen);
            }
        }
    }
}
