using Microsoft.UI.Composition;
using Taltenor.Media.Rendering.Effects;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// Gaussian blur brushes over a layer's own content. The effect factories are
/// cached per compositor, so each graph is built once.
/// </summary>
public static class BlurBrushes
{
    /// <summary>The animatable property of the blur's standard deviation.</summary>
    public const string Amount = "Blur.BlurAmount";

    /// <summary>
    /// The effect is named "Blur" so that Amount, "Blur.BlurAmount", addresses its deviation.
    /// Renaming either one breaks the animated brush. Still keys its cache on the deviation in
    /// round-trip form, so two distinct amounts never share a factory.
    /// </summary>
    static GaussianBlurEffect Blur(float deviation) => new()
    {
        Name = "Blur",
        StandardDeviation = deviation,
        // Quality optimization, soft border.
        Optimization = 2,
        BorderMode = 0,
        // The layer's own content is the blur's source.
        Source = new CompositionEffectSourceParameter("Layer"),
    };

    /// <summary>The constant brush for one amount, its factory built once and
    /// then reused.</summary>
    public static CompositionEffectBrush Still(Compositor compositor, float deviation) => EffectFactoryCache.Get(compositor, $"layer blur {deviation:R}", () =>
        compositor.CreateEffectFactory(Blur(deviation))).CreateBrush();

    /// <summary>The brush whose <see cref="Amount"/> can be animated.</summary>
    public static CompositionEffectBrush Animated(Compositor compositor) => EffectFactoryCache.Get(compositor, "layer blur animated", () =>
        compositor.CreateEffectFactory(Blur(0), [Amount])).CreateBrush();
}
