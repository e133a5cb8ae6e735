using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI.Text;

namespace Taltenor.App.DesignSystem;

/// Nunito on an integer-point line grid: the line height and baseline come from Nunito's ascent and descent.
public static class TaltenorFont
{
    /// Baseline share of the clamped line.
    public const double NunitoBaselineShare = 0.7412023460410557;
    /// <summary>
    /// NunitoBaselineShare follows from these two shares: 1.011 / (1.011 + 0.353) = 1.011 / 1.364 ≈
    /// 0.7412.
    /// </summary>
    private const double NunitoAscentShare = 1.011;
    private const double NunitoDescentShare = 0.353;

    /// <summary>
    /// Standard OpenType weight steps, passed to Weight as plain ints so markup can set them as
    /// numbers.
    /// </summary>
    public const int Light = 300;
    public const int Regular = 400;
    public const int Medium = 500;
    public const int Semibold = 600;
    public const int Bold = 700;

    /// The line grid for one Nunito size: (line height, baseline), both integer points.
    public static (double Line, double Baseline) MacLine(MacFace face, double size)
    {
        double ascent = NunitoAscentShare, descent = NunitoDescentShare;
        // The size is rounded first, so both rounded metrics below come from a whole point size.
        // For example, 13 gives ascent round(13.143) = 13 and descent round(4.589) = 5, so the
        // line is 18 and the baseline is 13.
        size = Math.Round(size, MidpointRounding.AwayFromZero);
        double baseline = Math.Round(ascent * size, MidpointRounding.AwayFromZero);
        return (baseline + Math.Round(descent * size, MidpointRounding.AwayFromZero), baseline);
    }

    /// <summary>
    /// FontWeight holds a ushort. Clamping to 100–1000 keeps negative or oversized ints from
    /// wrapping in the cast.
    /// </summary>
    public static FontWeight Weight(int value) => new((ushort)Math.Clamp(value, 100, 1000));

    /// Nunito on the integer line grid: the line pinned to the ascent-plus-descent sum and the glyphs
    /// translated so the baseline lands on the grid's baseline.
    public static void Apply(TextBlock text, MacFace face, double size, int weight = 400, double tracking = 0)
    {
        (double line, double baseline) = MacLine(face, size);
        text.FontFamily = Family;
        text.FontSize = size;
        text.FontWeight = Weight(weight);
        // CharacterSpacing is in thousandths of an em, so tracking in points is divided by the
        // size. For example, 0.5 at 13 gives round(38.46) = 38.
        text.CharacterSpacing = (int)Math.Round(tracking / size * 1000, MidpointRounding.AwayFromZero);
        text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        text.LineHeight = line;
        text.IsTextScaleFactorEnabled = false;
        text.OpticalMarginAlignment = OpticalMarginAlignment.None;
        text.TextLineBounds = TextLineBounds.Full;
        // The gap between the grid's baseline and where the font's own baseline share puts it on
        // this line. For size 13 that is 13 − 0.7412 × 18 ≈ −0.34, so the glyphs move up about a
        // third of a point.
        double nudge = baseline - NunitoBaselineShare * line;
        // Below a thousandth of a point no transform is kept, so exact sizes carry none.
        text.RenderTransform = Math.Abs(nudge) < 0.001 ? null : new TranslateTransform { Y = nudge };
    }

    /// Line spacing added below the line box: the line grows by the spacing, the glyphs are translated to
    /// the matching baseline, and the bottom margin gives the spacing back.
    public static void ApplyLineSpacing(TextBlock text, MacFace face, double size, int weight, double spacing)
    {
        // Apply runs first, so zero or negative spacing leaves the plain grid line.
        Apply(text, face, size, weight);
        if (spacing <= 0) return;
        // Rounded up to a half point.
        spacing = Math.Ceiling(spacing * 2) / 2;
        (double line, double baseline) = MacLine(face, size);
        // For example, spacing 3.2 rounds up to 3.5, making a line of size 13 tall 18 + 3.5 =
        // 21.5. The nudge becomes 13 − 0.7412 × 21.5 ≈ −2.94.
        text.LineHeight = line + spacing;
        double nudge = baseline - NunitoBaselineShare * text.LineHeight;
        text.RenderTransform = new TranslateTransform { Y = nudge };
        var margin = text.Margin;
        // The negative bottom margin cancels the added spacing, so the element's layout height
        // stays the plain line. Each call subtracts again from the current margin.
        text.Margin = new Thickness(margin.Left, margin.Top, margin.Right, margin.Bottom - spacing);
    }

    /// How far a size's glyphs move to sit on the baseline of a line <paramref name="lineHeight"/> tall.
    public static double Nudge(double size, double lineHeight) =>
        MacLine(MacFace.Ui, size).Baseline - NunitoBaselineShare * lineHeight;

    /// The unclamped ascent for one size.
    public static double NunitoAscent(double size) => NunitoAscentShare * size;

    // Attached properties, so a TextBlock expresses its role in markup.
    public static readonly DependencyProperty FaceProperty = DependencyProperty.RegisterAttached(
        "Face", typeof(MacFace), typeof(TaltenorFont), new(MacFace.Ui, OnChanged));

    /// <summary>
    /// The size defaults to 0, and OnChanged applies nothing until a positive size is set. A face
    /// or weight set alone therefore changes nothing on its own.
    /// </summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.RegisterAttached(
        "Size", typeof(double), typeof(TaltenorFont), new(0.0, OnChanged));

    public static readonly DependencyProperty WeightProperty = DependencyProperty.RegisterAttached(
        "Weight", typeof(int), typeof(TaltenorFont), new(400, OnChanged));

    public static readonly DependencyProperty TrackingProperty = DependencyProperty.RegisterAttached(
        "Tracking", typeof(double), typeof(TaltenorFont), new(0.0, OnChanged));

    public static Microsoft.UI.Xaml.Media.FontFamily Family { get; } = new("ms-appx:///Resources/Fonts/Nunito.ttf#Nunito");

    public static MacFace GetFace(DependencyObject element) => (MacFace)element.GetValue(FaceProperty);
    public static void SetFace(DependencyObject element, MacFace value) => element.SetValue(FaceProperty, value);
    public static double GetSize(DependencyObject element) => (double)element.GetValue(SizeProperty);
    public static void SetSize(DependencyObject element, double value) => element.SetValue(SizeProperty, value);
    public static int GetWeight(DependencyObject element) => (int)element.GetValue(WeightProperty);
    public static void SetWeight(DependencyObject element, int value) => element.SetValue(WeightProperty, value);
    public static double GetTracking(DependencyObject element) => (double)element.GetValue(TrackingProperty);
    public static void SetTracking(DependencyObject element, double value) => element.SetValue(TrackingProperty, value);

    /// <summary>
    /// Every attached property shares this callback and reapplies the whole set. Only TextBlocks
    /// are styled; other elements are left as they are.
    /// </summary>
    private static void OnChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not TextBlock text) return;
        double size = GetSize(text);
        if (size <= 0) return; // The setter that carries the size re-applies; the face/weight-only callback must not strip it.
        Apply(text, GetFace(text), size, GetWeight(text), GetTracking(text));
    }
}
