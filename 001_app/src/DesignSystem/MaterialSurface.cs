/*
 * Hosts a composition sprite visual as the element's child visual and paints it with a material
 * brush. Every size change resizes the sprite and clips it to the shape's continuous-corner
 * outline; a theme change calls the material factory again, swaps in a new brush and disposes the
 * old one. The element measures as zero, so its size is whatever the parent arranges.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Hosting;
using Taltenor.Core.DesignSystem;
using Taltenor.Media.Rendering.Effects;
using System;

namespace Taltenor.App.DesignSystem;

/// A live material backdrop under a shape, clipped to the shape. Re-shaped on layout; the brush is rebuilt
/// when the app theme changes.
public sealed class MaterialSurface : FrameworkElement
{
    private readonly Compositor _compositor;
    private readonly SpriteVisual _visual;
    private readonly SwatchShapeKind _kind;
    private double _radius;

    /// <summary>
    /// The fixed material is wrapped in a lambda, so theme changes rebuild the same material.
    /// </summary>
    public MaterialSurface(MacMaterial material, SwatchShapeKind kind, double radius = 0) : this(() => material, kind, radius)
    {
    }

    /// <summary>
    /// The factory is called again on each theme change, which lets Themed re-check
    /// AppTheme.IsLight.
    /// </summary>
    public MaterialSurface(Func<MacMaterial> material, SwatchShapeKind kind, double radius = 0)
    {
        IsHitTestVisible = false;
        _kind = kind;
        _radius = radius;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        _compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _visual = _compositor.CreateSpriteVisual();
        _visual.Brush = MaterialBrush.Create(_compositor, material(), 58.5);
        ElementCompositionPreview.SetElementChildVisual(this, _visual);

        SizeChanged += (_, args) => Shape(args.NewSize);
        AppTheme.Follow(this, () =>
        {
            // The new brush is assigned before the old one is disposed, so the visual never holds
            // a disposed brush.
            CompositionBrush? replaced = _visual.Brush;
            _visual.Brush = MaterialBrush.Create(_compositor, material(), 58.5);
            replaced?.Dispose();
        });
    }

    /// A themed surface: in the light theme the material is laid under the light fill at the given opacity;
    /// otherwise the dark material is used.
    public static MaterialSurface Themed(Func<MacMaterial> dark, TaltenorColor lightFill, double lightOpacity, SwatchShapeKind kind, double radius = 0) =>
        new(() => AppTheme.IsLight ? MacMaterials.LightUnder(lightFill, lightOpacity) : dark(), kind, radius);

    public double Radius
    {
        get => _radius;
        set
        {
            if (value == _radius) return;
            _radius = value;
            // Before the first layout there is nothing to reshape; the next SizeChanged applies
            // the new radius.
            if (ActualWidth > 0 && ActualHeight > 0) Shape(new(ActualWidth, ActualHeight));
        }
    }

    /// <summary>
    /// Asks for no space, so the surface only fills what the parent gives it, as under a Grid's
    /// stretch.
    /// </summary>
    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize) => new(0, 0);

    private void Shape(global::Windows.Foundation.Size size)
    {
        _visual.Size = new((float)size.Width, (float)size.Height);
        var outline = new SwatchShape(_kind, new(size.Width, size.Height), _radius, RoundedCornerStyle.Continuous).Outline(new(0, 0), MacRendering.RoundedRectangle);
        // The clip uses the same outline as the shape, so the material stays inside the rounded
        // corners.
        _visual.Clip = _compositor.CreateGeometricClip(CompositionPathBuilder.From(outline).ToGeometry(_compositor));
    }
}
