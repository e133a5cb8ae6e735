using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Shapes;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The ways a bubble's face is filled with a picture.
/// </summary>
public static class BubbleFace
{
    /// <summary>A brush, filled edge to edge — no silhouette padding over the picture.</summary>
    public static FrameworkElement Picture(Brush picture) =>
        new Ellipse { Fill = picture, IsHitTestVisible = false };

    /// <summary>An image, stretched to fill the face's <see cref="Ellipse"/>.</summary>
    public static FrameworkElement Picture(ImageSource image) =>
        Picture(new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill });
}
