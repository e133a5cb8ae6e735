using System.Numerics;
using Microsoft.UI.Composition;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>
/// The blur that goes with a fade: a layer coming in sharpens from <c>radius</c> to nothing, a layer
/// going out blurs from nothing to <c>radius</c>, drawn through the layer's surface redirect. A
/// sharp layer ends its redirect, so the live content is shown again.
/// </summary>
internal static class BlurFade
{
    public static void Blur(SurfaceRedirect layer, bool shown, double radius, double seconds, double delay)
    {
        // With no duration and no delay, the layer jumps straight to its end state without
        // animating.
        if (seconds <= 0 && delay <= 0)
        {
            // An incoming layer ends sharp, so its redirect simply ends. An outgoing one is left
            // blurred at radius.
            if (shown) { layer.EndRedirect(); return; }
            Show(layer, radius);
            return;
        }
        var brush = Show(layer, shown ? radius : 0);
        // A layer with no size yet cannot be redirected, so no blur is drawn.
        if (brush is null) return;
        var compositor = layer.Compositor;
        var animation = compositor.CreateScalarKeyFrameAnimation();
        animation.InsertKeyFrame(1f, (float)(shown ? 0 : radius));
        // Composition needs a duration of at least 1 ms, so a delay-only fade animates over 0.001
        // s.
        animation.Duration = TimeSpan.FromSeconds(Math.Max(seconds, 0.001));
        animation.DelayTime = TimeSpan.FromSeconds(Math.Max(delay, 0));
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        brush.Properties.StartAnimation(BlurBrushes.Amount, animation);
        batch.End();
        // Only an incoming layer ends its redirect when the animation completes. An outgoing layer
        // stays redirected at full blur.
        batch.Completed += (_, _) => { if (shown) layer.EndRedirect(); };
    }

    private static CompositionEffectBrush? Show(SurfaceRedirect layer, double amount)
    {
        var size = new Vector2((float)layer.ActualWidth, (float)layer.ActualHeight);
        if (size.X <= 0 || size.Y <= 0) return null;
        var visual = layer.Redirect(size);
        var blur = BlurBrushes.Animated(layer.Compositor);
        blur.SetSourceParameter("Layer", visual.Brush);
        blur.Properties.InsertScalar(BlurBrushes.Amount, (float)amount);
        visual.Brush = blur;
        layer.ShowOverlay(visual);
        return blur;
    }
}
