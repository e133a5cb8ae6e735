/*
 * Wraps children into rows by handing their sizes to FlowLayout. The measure pass measures every
 * child unbounded and asks FlowLayout for the total size; the arrange pass reuses those desired
 * sizes and places each child in the frame FlowLayout returns for it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;
using System.Collections.Generic;
using System.Linq;
using FoundationSize = global::Windows.Foundation.Size;

namespace Taltenor.App.DesignSystem;

/// Lays its children out in rows that wrap at the available width.
public sealed class FlowLayoutPanel : Panel
{
    public double Spacing { get; set; } = 8;

    private List<CGSize> Sizes()
    {
        List<CGSize> sizes = new(Children.Count);

        foreach (UIElement child in Children)
        {
            // Measuring unbounded gives each child its natural size, so wrapping comes from the
            // layout rather than from children shrinking.
            child.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            sizes.Add(new(child.DesiredSize.Width, child.DesiredSize.Height));
        }
        return sizes;
    }

    protected override FoundationSize MeasureOverride(FoundationSize availableSize)
    {
        // An infinite available width is passed as null.
        double? available = double.IsInfinity(availableSize.Width) ? null : availableSize.Width;
        CGSize size = new FlowLayout(Spacing).SizeThatFits(available, Sizes());
        return new(size.Width, size.Height);
    }

    protected override FoundationSize ArrangeOverride(FoundationSize finalSize)
    {
        // Reuses DesiredSize from the measure pass without re-measuring.
        List<CGSize> sizes = [.. Children.Select(child => new CGSize(child.DesiredSize.Width, child.DesiredSize.Height))];
        IReadOnlyList<CGRect> frames = new FlowLayout(Spacing).Place(new CGRect(0, 0, finalSize.Width, finalSize.Height), finalSize.Width, sizes);

        // Frames come back in the order of the sizes list, which was built in child order, so
        // frames[index] belongs to Children[index].
        for (int index = 0; index < Children.Count; index++)
        {
            CGRect frame = frames[index];
            Children[index].Arrange(new(frame.X, frame.Y, frame.Width, frame.Height));
        }
        return finalSize;
    }
}
