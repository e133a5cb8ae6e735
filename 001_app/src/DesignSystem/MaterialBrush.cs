using System.Numerics;
using Microsoft.UI.Composition;
using Taltenor.Core.DesignSystem;
using Taltenor.Media.Rendering.Effects;

namespace Taltenor.App.DesignSystem;

/// <summary>The backdrop materials: the glass behind a surface, blurred and tinted to match.</summary>
public static class MaterialBrush
{
    /// <summary>The backdrop blurred by <paramref name="sigma"/> and mapped through the material's colour matrix.</summary>
    public static CompositionBrush Create(Compositor compositor, MacMaterial material, double sigma)
    {
        // The key holds the material name and the sigma in round-trip form, so equal name and
        // sigma share one factory and any other sigma gets its own.
        var factory = EffectFactoryCache.Get(compositor, $"material {material.Name} {sigma:R}", () =>
            compositor.CreateEffectFactory(new ColorMatrixEffect
            {
                Name = "Tint",
                Matrix = material.Direct2DMatrix(),
                Source = new GaussianBlurEffect
                {
                    Name = "Blur",
                    StandardDeviation = (float)sigma,
                    BorderMode = 1, // hard: the glass does not fade at its edges
                    Source = new CompositionEffectSourceParameter("Backdrop"),
                },
            }));
        var brush = factory.CreateBrush();
        // Each new brush must bind "Backdrop"; the name has to match the
        // CompositionEffectSourceParameter above.
        brush.SetSourceParameter("Backdrop", compositor.CreateBackdropBrush());
        return brush;
    }

    /// <summary>The source masked by a ramp that rises from clear to full over the first <paramref name="edge"/> pixels.</summary>
    public static CompositionMaskBrush FadingIn(Compositor compositor, CompositionBrush source, double edge)
    {
        var ramp = compositor.CreateLinearGradientBrush();
        ramp.MappingMode = CompositionMappingMode.Absolute;
        ramp.StartPoint = Vector2.Zero;
        // Absolute mapping makes edge a length in pixels. It is clamped to at least 1 so the ramp
        // always has some length; an edge of 0 gives a 1px ramp.
        ramp.EndPoint = new Vector2((float)Math.Max(1, edge), 0);
        ramp.ColorStops.Add(compositor.CreateColorGradientStop(0, Microsoft.UI.Colors.Transparent));
        ramp.ColorStops.Add(compositor.CreateColorGradientStop(1, Microsoft.UI.Colors.White));
        var mask = compositor.CreateMaskBrush();
        mask.Source = source;
        mask.Mask = ramp;
        return mask;
    }
}
