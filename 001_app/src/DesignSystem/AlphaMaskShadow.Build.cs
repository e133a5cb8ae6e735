using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

public sealed partial class AlphaMaskShadow
{
    /// <summary>
    /// Rebuilds the shadow at the source's size and the screen's scale: the source's own alpha (its glyphs,
    /// picture or shape) filled with the shadow's colour, blurred by the shadow's sigma and moved by its offset,
    /// in a layer wide enough for the blur. Does nothing before the source has a size or while nothing changed.
    /// </summary>
    private void Build()
    {
        var scale = XamlRoot?.RasterizationScale ?? 0;
        var size = new global::Windows.Foundation.Size(_source.ActualWidth, _source.ActualHeight);
        // A zero scale means the element has no XamlRoot yet; a source with no width or height has
        // no alpha to take, so both wait for a later call.
        if (scale <= 0 || size.Width <= 0 || size.Height <= 0) return;
        // _built and _scale are written only once a mask exists, so a source whose mask is not
        // ready yet is tried again on the next call.
        if (size == _built && scale == _scale) return;
        CompositionBrush? mask = _source switch
        {
            TextBlock text => text.GetAlphaMask(),
            Image image => image.GetAlphaMask(),
            Shape shape => shape.GetAlphaMask(),
            _ => null,
        };
        // Only a text block, image or shape gives an alpha mask; any other source leaves whatever
        // shadow was set before.
        if (mask is null) return;
        _built = size;
        _scale = scale;

        var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _colour = compositor.CreateColorBrush(ShapeVisuals.Color(_shadow.Color));
        var fill = compositor.CreateMaskBrush();
        fill.Source = _colour;
        fill.Mask = mask;

        var sigma = _shadow.GaussianSigma(MacRendering.Screen);
        // The layer reaches past the source on each side by 3.2 sigma of blur or the shadow's
        // reach, whichever is larger, plus two; e.g. sigma 4 and reach 10 give ceil(12.8 + 2) =
        // 15.
        var margin = (float)Math.Ceiling(Math.Max(3.2 * sigma, _shadow.Reach(MacRendering.Screen)) + 2);
        var offset = _shadow.Offset(MacRendering.Screen);
        var layer = compositor.CreateLayerVisual();
        layer.Size = new Vector2((float)size.Width + 2 * margin, (float)size.Height + 2 * margin);
        // The layer starts one margin up and left of the shadow's offset, so the sprite placed at
        // (margin, margin) lands exactly on the offset.
        layer.Offset = new Vector3((float)offset.X - margin, (float)offset.Y - margin, 0);
        // Sigma is in DIPs while the blur runs in physical pixels, hence the scale.
        if (sigma > 0) layer.Effect = BlurBrushes.Still(compositor, (float)(sigma * scale * 1.0060362173038229));
        var sprite = compositor.CreateSpriteVisual();
        sprite.Size = new Vector2((float)size.Width, (float)size.Height);
        sprite.Offset = new Vector3(margin, margin, 0);
        sprite.Brush = fill;
        layer.Children.InsertAtTop(sprite);
        ElementCompositionPreview.SetElementChildVisual(this, layer);
    }
}
