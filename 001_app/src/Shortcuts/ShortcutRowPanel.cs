/*
 * Lays out one row by hand. Measure reserves room for the keys, the badge, two gaps and a minimum
 * spacer, and lets the action wrap in the rest. Arrange gives the action its one-line width capped
 * by that budget, puts the badge just after it, and pins the keys to the right edge.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Taltenor.App.Shortcuts;

// One row: the action on the left, the optional badge right after it, and the key
// combination at the far right.
internal sealed class ShortcutRowPanel : Panel
{
    private const double Gap = 10;
    private const double MinimumSpacer = 12;
    /// <summary>
    /// The badge is drawn this far below the row top, and the measured height counts it.
    /// </summary>
    private const double BadgeTop = 1.987;

    private readonly TextBlock _action;
    private readonly FrameworkElement? _badge;
    private readonly TextBlock _keys;

    public ShortcutRowPanel(TextBlock action, FrameworkElement? badge, TextBlock keys)
    {
        _action = action;
        _badge = badge;
        _keys = keys;
        Children.Add(action);
        if (badge != null) Children.Add(badge);
        Children.Add(keys);
    }

    // The width the text takes on a single, unwrapped line.
    private static double OneLineWidth(TextBlock text)
    {
        // A fresh block with text scaling and layout rounding off is measured unconstrained, so
        // the result does not depend on the row's own measure. A new block is created on every
        // call.
        var block = new TextBlock
        {
            Text = text.Text,
            FontFamily = text.FontFamily,
            FontSize = text.FontSize,
            FontWeight = text.FontWeight,
            CharacterSpacing = text.CharacterSpacing,
            TextWrapping = TextWrapping.NoWrap,
            IsTextScaleFactorEnabled = false,
            UseLayoutRounding = false,
        };
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// With keys 60 wide and a badge 40 wide this is 60 + 10 + 12 + 10 + 40 + 10 = 142; without a
    /// badge it is 92.
    /// </summary>
    private double Fixed(Size keys, Size badge) =>
        keys.Width + Gap + MinimumSpacer + Gap + (_badge == null ? 0 : badge.Width + Gap);

    protected override Size MeasureOverride(Size available)
    {
        _keys.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _badge?.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var badge = _badge?.DesiredSize ?? default;

        // The action wraps inside what the keys and badge leave.
        _action.Measure(new Size(Math.Max(0, available.Width - Fixed(_keys.DesiredSize, badge)), double.PositiveInfinity));
        double height = Math.Max(_action.DesiredSize.Height, Math.Max(_keys.DesiredSize.Height, BadgeTop + badge.Height));
        // Unbounded width returns the natural width; otherwise the panel takes all it is offered.
        double width = double.IsInfinity(available.Width)
            ? _action.DesiredSize.Width + Fixed(_keys.DesiredSize, badge)
            : available.Width;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var badge = _badge?.DesiredSize ?? default;
        // Arrange uses the keys' one-line width rather than DesiredSize, so this budget can differ
        // slightly from the one in measure. With the numbers above and a final width of 372, the
        // budget is 230: a 300-wide action is cut to 230, while a 150-wide one keeps 150.
        double budget = Math.Max(0, final.Width - Fixed(new Size(OneLineWidth(_keys), 0), badge));
        double actionWidth = OneLineWidth(_action);
        double actionAvailable = actionWidth > budget ? budget : actionWidth;
        _action.Arrange(new Rect(0, 0, actionAvailable, _action.DesiredSize.Height));
        if (_badge != null)
        {
            _badge.Arrange(new Rect(actionAvailable + Gap, BadgeTop, badge.Width, badge.Height));
        }

        var keys = _keys.DesiredSize;
        _keys.Arrange(new Rect(final.Width - keys.Width, 0, keys.Width, keys.Height));
        return final;
    }
}
