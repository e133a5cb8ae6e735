using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

// Draws a copy of the content into an overlay through a composition visual
// surface. The real content stays in the tree inside _hider, which only has
// its visual opacity dropped to 0 while the overlay copy is shown.
internal sealed class SurfaceRedirect : Grid
{
    private readonly Grid _hider = new();
    /// <summary>
    /// Opacity is dropped on _hider, not _source, so the surface, which renders _source, does not
    /// copy the zero opacity.
    /// </summary>
    private readonly Grid _source = new();
    private readonly Grid _overlay = new()
    {
        IsHitTestVisible = false,   // clicks pass through to the content below
    };
    private CompositionVisualSurface? _surface;

    public SurfaceRedirect(UIElement content)
    {
        _source.Children.Add(content);
        _hider.Children.Add(_source);
        Children.Add(_hider);

        // The overlay copy is decoration; the hidden content stays the one
        // that assistive technology reads.
        AutomationProperties.SetAccessibilityView(_overlay, AccessibilityView.Raw);
        Children.Add(_overlay);

        // Keep the surface's source size in step with the layout size.
        SizeChanged += (_, args) =>
        {
            // Before Redirect there is no surface; Redirect sets the first size itself.
            if (_surface is not null)
                _surface.SourceSize = new Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
        };
    }

    public Compositor Compositor => ElementCompositionPreview.GetElementVisual(this).Compositor;

    // True while a visual surface is live.
    public bool IsRedirected => _surface is not null;

    public SpriteVisual Redirect(Vector2 size)
    {
        var compositor = Compositor;
        // One surface is reused across Redirect calls until EndRedirect disposes it.
        _surface ??= compositor.CreateVisualSurface();
        _surface.SourceVisual = ElementCompositionPreview.GetElementVisual(_source);
        _surface.SourceSize = size;
        var brush = compositor.CreateSurfaceBrush(_surface);
        // No stretch and top-left alignment keep the copy unscaled and aligned with the content's
        // origin.
        brush.Stretch = CompositionStretch.None;
        brush.HorizontalAlignmentRatio = 0;
        brush.VerticalAlignmentRatio = 0;
        var visual = compositor.CreateSpriteVisual();
        visual.Brush = brush;
        // The sprite keeps this size; later size changes update only the surface source size.
        visual.Size = size;
        return visual;
    }

    // Shows the overlay and hides the source through its visual's opacity,
    // leaving the element tree untouched. EndRedirect is the exact inverse
    // and disposes the surface.
    public void ShowOverlay(Visual visual)
    {
        ElementCompositionPreview.SetElementChildVisual(_overlay, visual);
        // The copy is attached before the content is hidden, so no frame shows neither.
        ElementCompositionPreview.GetElementVisual(_hider).Opacity = 0f;
    }

    public void EndRedirect()
    {
        ElementCompositionPreview.GetElementVisual(_hider).Opacity = 1f;
        ElementCompositionPreview.SetElementChildVisual(_overlay, null);
        _surface?.Dispose();
        _surface = null;
    }
}
