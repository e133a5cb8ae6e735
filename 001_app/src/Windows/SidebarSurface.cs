using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
namespace Taltenor.App.Windows;

/// The Workspace's left surface. The backdrop is the workspace's picture, cover-cropped
/// to the surface's FIXED layout width and blurred on the compositor. Where there is
/// no picture, a blurred shape mesh takes its place. A veil lies over the backdrop:
/// the card over-image fill above the photo, and without one the 66 % card over the
/// strong glass. A resize only rebuilds the same composition at the new height.
internal sealed class SidebarSurface : Grid
{
    /// <summary>
    /// The picture's own blur stays at 16, but ShapeBlur also sets the fixed apron that the picture
    /// sprite overhangs by.
    /// </summary>
    const double ShapeBlur = 32, PictureBlur = 16;
    const float ShapeOpacity = 0.85f;
    static readonly Shape[] Shapes =
    {
        new(Left: -60, Top: 0.09, Size: 260, Stops: new (TaltenorColor, float)[]
        {
            (Tokens.Colors.DeepIndigo.Base, 0), (Web.Accent200, 1),
        }),
        new(Left: 120, Top: 0.50, Size: 220, Stops: new (TaltenorColor, float)[]
        {
            (Tokens.Colors.Wine.Base, 0), (Tokens.Colors.Champagne.Base, 0.55f), (Tokens.Colors.Ivory, 1),
        }),
        new(Left: -40, Top: 0.80, Size: 180, Stops: new (TaltenorColor, float)[]
        {
            (Tokens.Colors.Champagne.Base, 0), (Web.Accent200, 1),
        }),
    };

    readonly double _layoutWidth;
    readonly Grid _art = new Grid { IsHitTestVisible = false };
    readonly Rectangle _veil = new Rectangle { IsHitTestVisible = false };
    LoadedImageSurface? _picture;
    ContainerVisual? _root;

    public SidebarSurface(double layoutWidth)
    {
        _layoutWidth = layoutWidth;
        IsHitTestVisible = false;
        // This is paint under the column, and no screen reader may announce it.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        Children.Add(_art);
        Children.Add(_veil);
        Paint();
        // A theme change repaints the brushes and also redraws, because the mesh colours depend on
        // AppTheme.IsLight.
        AppTheme.Follow(this, () => { Paint(); Draw(); });
        SizeChanged += OnSizeChanged;
        Loaded += (_, _) => Draw();
    }

    // The workspace's picture once it is loaded; null falls back to the shape mesh.
    public LoadedImageSurface? Picture
    {
        get => _picture;
        set
        {
            // Assigning the same surface again would only rebuild an identical composition.
            if (ReferenceEquals(_picture, value)) return;
            _picture = value;
            Paint();
            Draw();
        }
    }

    // The surface ground, and the veil's two faces: glass over the photo, or the
    // 66 % card over the strong glass above the mesh.
    void Paint()
    {
        Background = WebPaint.Brush(Tokens.Colors.Bg.OnLight(Tokens.Light.Surface));
        _veil.Fill = WebPaint.Brush(_picture is not null ? Web.CardOverImage  // glass over the photo
            : Web.RoomCard.WithAlpha(0.66).OnLight(Tokens.Light.GlassStrong));
    }

    void Draw()
    {
        // Before the element is in a tree there is no XamlRoot, and before layout there is no
        // height. Drawing is skipped then, and Loaded or the next SizeChanged draws again.
        double scale = XamlRoot?.RasterizationScale ?? 0, height = ActualHeight;
        if (scale <= 0 || height <= 0) return;
        var compositor = ElementCompositionPreview.GetElementVisual(_art).Compositor;
        _root ??= compositor.CreateContainerVisual();
        // The root visual is kept across redraws but emptied, so each redraw leaves exactly one
        // blurred layer under it.
        _root.Children.RemoveAll();
        float width = (float)_layoutWidth;
        _root.Size = new Vector2(width, (float)height);
        _root.Clip = compositor.CreateInsetClip();

        double blur = _picture is not null ? PictureBlur : ShapeBlur;
        // The layer overhangs the clip by three blur radii on every side, so the
        // blur's falloff never reaches a visible edge.
        float feather = (float)(blur * 3);
        var layer = compositor.CreateLayerVisual();
        // Worked: with the shape blur of 32 the feather is 96, so a 280 × 800 surface gets a 472 ×
        // 992 layer at (−96, −96).
        layer.Offset = new Vector3(-feather, -feather, 0);
        layer.Size = new Vector2(width + 2 * feather, (float)height + 2 * feather);
        // The blur radius is given in physical pixels, so the layout radius is multiplied by the
        // rasterization scale.
        layer.Effect = BlurBrushes.Still(compositor, (float)(blur * scale * 1.0060362173038229));
        if (_picture is { } image)
        {
            // The workspace's photo, COVER-cropped to the fixed width.
            var brush = compositor.CreateSurfaceBrush(image);
            brush.Stretch = CompositionStretch.UniformToFill;
            // Anchored left and centred vertically, so the crop keeps the picture's
            // left edge in the column.
            brush.HorizontalAlignmentRatio = 0f;
            brush.VerticalAlignmentRatio = 0.5f;
            var sprite = compositor.CreateSpriteVisual();
            sprite.Brush = brush;
            // A fixed 32-px apron past every edge, so only the blur's feathered
            // falloff shows and never a rim.
            float feathered = (float)ShapeBlur;
            // Child offsets are in layer space, which starts at −feather. With the picture blur of
            // 16 the feather is 48, so the sprite sits at 16 in the layer, 32 px outside the clip.
            sprite.Offset = new Vector3(feather - feathered, feather - feathered, 0);
            sprite.Size = new Vector2(width + 2 * feathered, (float)height + 2 * feathered);
            layer.Children.InsertAtTop(sprite);
        }
        else
        {
            // The shape mesh: each shape is its own gradient ellipse under the shared
            // layer effect. The per-shape tops follow the surface height.
            var shapeSet = AppTheme.IsLight;
            foreach (var shape in Shapes)
            {
            var gradient = compositor.CreateLinearGradientBrush();
            gradient.StartPoint = new Vector2(0, 0);
            gradient.EndPoint = new Vector2(1, 1);
            foreach (var (color, offset) in shape.Stops)
                gradient.ColorStops.Add(compositor.CreateColorGradientStop(offset, WebPaint.Fixed(color.For(shapeSet))));
            // A ShapeVisual paints only its geometry: an ellipse, filled with the gradient.
            var disc = compositor.CreateEllipseGeometry();
            float radius = (float)(shape.Size / 2);
            disc.Center = new Vector2(radius, radius);
            disc.Radius = new Vector2(radius, radius);
            var spriteShape = compositor.CreateSpriteShape(disc);
            spriteShape.FillBrush = gradient;
            var art = compositor.CreateShapeVisual();
            art.Shapes.Add(spriteShape);
            art.Size = new Vector2((float)shape.Size, (float)shape.Size);
            // Adding the feather cancels the layer's negative offset. Left is then measured from
            // the surface's left edge and Top is a fraction of its height: at 800 high the second
            // shape starts 400 down.
            art.Offset = new Vector3((float)shape.Left + feather, (float)(height * shape.Top) + feather, 0);
            art.Opacity = ShapeOpacity;
            layer.Children.InsertAtTop(art);
            }
        }

        _root.Children.InsertAtTop(layer);
        ElementCompositionPreview.SetElementChildVisual(_art, _root);
    }

    void OnSizeChanged(object _, SizeChangedEventArgs args)
    {
        // The element clips itself to its new size, so nothing hosted in it shows beyond its
        // bounds.
        Clip = new RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height) };
        Draw();
    }

    /// <summary>
    /// Left and Size are in layout pixels and Top is a fraction of the surface height. Each stop
    /// pairs a colour with an offset from 0 to 1 along the diagonal.
    /// </summary>
    readonly record struct Shape(double Left, double Top, double Size, (TaltenorColor Color, float Offset)[] Stops);
}
