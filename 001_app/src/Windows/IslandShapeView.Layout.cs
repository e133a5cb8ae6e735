using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Windows.Foundation;

namespace Taltenor.App.Windows;

internal sealed partial class IslandShapeView
{
    public Size SmallSize { get; private set; }
    public Size OpenSize { get; private set; }
    public Size TargetSize { get; private set; }

    // Measure both states (so each can fill the morph range), then
    // animate the outline toward whichever one is current. Layering and
    // visibility are the controller's business.
    protected override Size MeasureOverride(Size availableSize)
    {
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        // Every tween is read at one instant.
        var now = IslandView.Now;
        _small?.Measure(unbounded);
        _open?.Measure(unbounded);
        SmallSize = _small?.DesiredSize ?? default;
        OpenSize = _open?.DesiredSize ?? default;
        // Inputs pick the size: none gives zero, a circle is always 36 by 36 whatever its content
        // measures, and otherwise it is the open or small size.
        var target = _inputs switch
        {
            null => default,
            { IsCircle: true } => new Size(36, 36),
            { IsOpen: true } => OpenSize,
            _ => SmallSize
        };
        TargetSize = target;
        // At 18 the small radius is half of the circle's 36, so the circle outline is fully round.
        var radius = _inputs is { IsOpen: true }
            ? 30d : 18d;
        // First pass, animation off, or an empty target: land now.
        // Otherwise width, height, and radius chase their new targets
        // while the timer runs the tweens.
        if (!IsLeaving)
        {
            if (!_hasSize || !_animates || target.Width <= 0 || target.Height <= 0)
            {
                _width.Set(target.Width);
                _height.Set(target.Height);
                _radius.Set(radius);
                // An empty target leaves _hasSize false, so the next non-empty target lands at
                // once instead of growing from zero.
                _hasSize = target.Width > 0 && target.Height > 0;
            }
            else
            {
                var (duration, curve) = IslandTransitions.Morph(_change);
                _width.Retarget(target.Width, now, duration, curve);
                _height.Retarget(target.Height, now, duration, curve);
                _radius.Retarget(radius, now, duration, curve);
            }
            // The change is cleared here, so it shapes only the retarget of this pass.
            _change = null;
        }
        // The radius is pushed to the outline only when it changes.
        var size = new Size(Math.Max(0, _width.Value(now)),
            Math.Max(0, _height.Value(now)));
        var animated = Math.Max(0, _radius.Value(now));
        if (_fill.Radius != animated)
        {
            _fill.Radius = animated;
            _ring.Radius = animated;
        }
        // Both layers are measured unbounded and pinned to the shape's
        // top-left; the clip set at arrange bounds them to the current
        // outline.
        _layers.Measure(unbounded);
        _fill.Measure(size);
        _ring.Measure(size);
        _circleButton?.Measure(size);
        return size;
    }

    // The layers are arranged at the larger of the two state sizes, so
    // the animating outline mostly just re-clips them instead of
    // re-laying out every descendant each frame.
    protected override Size ArrangeOverride(Size finalSize)
    {
        var bounds = new Rect(0, 0, finalSize.Width, finalSize.Height);
        _fill.Arrange(bounds);
        _ring.Arrange(bounds);
        _circleButton?.Arrange(bounds);
        _layers.Arrange(new Rect(0, 0, Math.Max(SmallSize.Width, OpenSize.Width),
            Math.Max(SmallSize.Height, OpenSize.Height)));
        ClipLayers(finalSize);
        return finalSize;
    }

    private Size _clipped;
    // Set the clip only when the size actually changes: Clip.Rect is a
    // notifying property, so assigning it every frame would dirty the
    // subtree.
    private void ClipLayers(Size size)
    {
        // Clip both content layers to the shape's current size.
        if (size == _clipped) return;
        _clipped = size;
        _clip.Rect = new Rect(0, 0, size.Width, size.Height);
    }
}
