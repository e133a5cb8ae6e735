using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.Windows;
using System;
using Windows.Foundation;

namespace Taltenor.App.Windows;

// A plain panel for the button popovers. Measure gives each child the available width clamped
// to `MaximumWidth` — chat text wraps at the cap instead of growing the panel — unless
// `FixedSize` lets a child with its own wide floor keep its own width; the panel itself asks
// for no space. Arrange pins each child to x = 0 and the top ChatSheetGeometry.AboveTop gives
// for its height and the Gap, at the capped width or, with `FixedSize`, its own.
public sealed partial class PlacedAbove : Panel
{
    public double MaximumWidth { get; init; } = double.PositiveInfinity;
    public double Gap { get; init; }
    public bool FixedSize { get; init; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width from the parent falls back to the cap. For example, 800 available
        // with a 360 cap measures children at 360 wide.
        var limit = Math.Min(double.IsInfinity(availableSize.Width) ? MaximumWidth : availableSize.Width, MaximumWidth);
        foreach (var child in Children)
        {
            child.Measure(new Size(FixedSize ? double.PositiveInfinity : limit, double.PositiveInfinity));
        }
        // Reporting zero keeps the popover from taking layout space, so children are arranged
        // outside the panel's own bounds.
        return new Size(0, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = Math.Min(finalSize.Width, MaximumWidth);
        foreach (var child in Children)
        {
            var desired = child.DesiredSize;
            // With FixedSize the child keeps its measured width, which can exceed MaximumWidth.
            var childWidth = FixedSize ? desired.Width : width;
            child.Arrange(new global::Windows.Foundation.Rect(
                0,
                ChatSheetGeometry.AboveTop(desired.Height, Gap),
                childWidth,
                desired.Height));
        }
        return finalSize;
    }
}
