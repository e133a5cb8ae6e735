/*
 * Computes UI Automation bounding rectangles for elements by anchoring them to the bounds reported
 * by an ancestor's automation peer. Box does the mapping, and Whole, Visible, Window and EmptyAt
 * feed it different local rectangles. Visible then narrows the whole frame by each scrolling
 * viewport and by the window. UncutFor compares a peer's reported rectangle with these results to
 * decide whether to hand back the full frame. A thread-static flag stops nested measurement while
 * ancestor peers are being queried.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WPoint = Windows.Foundation.Point;
using WRect = Windows.Foundation.Rect;

namespace Taltenor.App.DesignSystem;

public static class AutomationFrames
{
    /// <summary>
    /// Set only while Box queries ancestor peers; ThreadStatic scopes the flag to one thread.
    /// </summary>
    [ThreadStatic]
    private static bool _measuring;

    public static WRect? Whole(FrameworkElement element)
    {
        // Full layout box in the element's own coordinates; null when there is no XamlRoot, the
        // size is zero, or no ancestor peer reports bounds.
        return Box(element, new WRect(0, 0, element.ActualWidth, element.ActualHeight));
    }

    public static WRect? Visible(FrameworkElement element)
    {
        if (Whole(element) is not { } whole)
        {
            return null;
        }

        var visible = whole;
        // Walks every ancestor, so nested scroll viewers each clip in turn; a viewer whose
        // viewport cannot be measured is skipped rather than failing the call.
        var parent = VisualTreeHelper.GetParent(element);
        while (parent != null)
        {
            if (parent is ScrollViewer scroll &&
                Box(scroll, new WRect(0, 0, scroll.ViewportWidth, scroll.ViewportHeight)) is { } viewport)
            {
                visible = Intersect(visible, viewport);
            }
            parent = VisualTreeHelper.GetParent(parent);
        }

        // The window clip comes last; if the window rectangle cannot be computed, the
        // scroll-clipped result is returned unchanged.
        if (Window(element) is { } window)
        {
            visible = Intersect(visible, window);
        }

        return visible;
    }

    private static WRect? Window(FrameworkElement element)
    {
        var root = element.XamlRoot;
        if (root == null || root.Size.Width <= 0 || root.Size.Height <= 0)
        {
            return null;
        }

        try
        {
            // Maps the root-sized window rectangle back into the element's local space so Box can
            // project it like any other local rectangle; a non-invertible transform surfaces as
            // ArgumentException and becomes null.
            return Box(
                element,
                (element.TransformToVisual(null).Inverse ??
                    throw new ArgumentException("No inverse"))
                .TransformBounds(new WRect(0, 0, root.Size.Width, root.Size.Height)));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the uncut frame when nothing was reported, or when the reported
    /// rectangle matches a visible area that is clipped from the whole frame.
    /// </summary>
    public static WRect? UncutFor(FrameworkElement element, WRect reported, double tolerance = 1.5)
    {
        if (Whole(element) is not { } whole || Visible(element) is not { } visible)
        {
            return null;
        }
        if (reported.Width <= 0 || reported.Height <= 0)
        {
            return whole;
        }
        // When nothing is clipped, the reported rectangle needs no correction, so null means keep
        // it.
        if (Near(visible, whole, tolerance))
        {
            return null;
        }

        // Example: whole (0,0,100,200), visible (0,0,100,80) and reported (0,0,100,79.5) agree
        // within 1.5, so the whole frame is returned.
        return Near(reported, visible, tolerance) ? whole : null;
    }

    /// <summary>
    /// Measures controls whose live size is empty. The element transform still
    /// locates the zero-size box inside an automation ancestor.
    /// </summary>
    public static WRect? EmptyAt(FrameworkElement element)
    {
        return element.ActualWidth <= 0 && element.ActualHeight <= 0
            ? Box(element, new WRect(0, 0, 0, 0), allowEmpty: true)
            : null;
    }

    private static WRect? Box(FrameworkElement element, WRect local, bool allowEmpty = false)
    {
        // Rejection needs both sides to be zero, so an element 0 wide and 5 high is still
        // measured.
        if (element.XamlRoot == null || (!allowEmpty && element.ActualWidth <= 0 && element.ActualHeight <= 0))
        {
            return null;
        }

        // Guards against re-entry while ancestor peers are being measured.
        if (_measuring)
        {
            return null;
        }
        // Collected innermost first, so the loop below walks from the end to start at the root
        // side.
        var ancestors = new List<FrameworkElement>();
        for (var parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is FrameworkElement ancestor)
            {
                ancestors.Add(ancestor);
            }
        }
        FrameworkElement? container = null;
        WRect envelope = default;
        _measuring = true;
        try
        {
            // From the outermost ancestor inwards, take the first whose peer
            // reports a non-empty bounding rectangle.
            for (var i = ancestors.Count - 1; i >= 0 && container == null; i--)
            {
                var candidate = ancestors[i];
                // Reuses an existing peer and creates one only when there is none.
                var peer = FrameworkElementAutomationPeer.FromElement(candidate) ??
                    FrameworkElementAutomationPeer.CreatePeerForElement(candidate);
                if (peer is not { } scoped)
                {
                    continue;
                }
                var bounds = scoped.GetBoundingRectangle();
                // An ancestor that reports an empty rectangle is skipped, and the search moves one
                // level inward.
                if (bounds.Width > 0 && bounds.Height > 0)
                {
                    container = candidate;
                    envelope = bounds;
                }
            }
        }
        finally
        {
            _measuring = false;
        }
        if (container == null)
        {
            return null;
        }
        // Offsets and sizes from the transforms are multiplied by the rasterization scale to match
        // the units of the peer's bounds.
        var scale = element.XamlRoot.RasterizationScale;

        try
        {
            // Example: envelope.X 100, local2D.X 30, origin.X 10 and scale 1.5 give X = 100 + 20 ×
            // 1.5 = 130, and a width of 40 becomes 60.
            var local2D = element.TransformToVisual(null).TransformBounds(local);
            var origin = container.TransformToVisual(null).TransformPoint(default(WPoint));
            return new WRect(
                envelope.X + (local2D.X - origin.X) * scale,
                envelope.Y + (local2D.Y - origin.Y) * scale,
                local2D.Width * scale,
                local2D.Height * scale);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static WRect Intersect(WRect a, WRect b)
    {
        var left = Math.Max(a.X, b.X);
        var top = Math.Max(a.Y, b.Y);
        var right = Math.Min(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        // Disjoint inputs give an empty rectangle at the clamped corner instead of a negative
        // size; (0,0,100,50) with (60,20,100,100) gives (60,20,40,30).
        return right <= left || bottom <= top ? new WRect(left, top, 0, 0) : new WRect(left, top, right - left, bottom - top);
    }

    private static bool Near(WRect a, WRect b, double tolerance)
    {
        // Every edge must agree within the tolerance; a single coordinate that differs by more
        // makes the rectangles differ.
        return Math.Abs(a.X - b.X) <= tolerance
            && Math.Abs(a.Y - b.Y) <= tolerance
            && Math.Abs(a.Width - b.Width) <= tolerance
            && Math.Abs(a.Height - b.Height) <= tolerance;
    }
}
