using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Automation;
using global::Microsoft.UI.Xaml.Controls;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The gradient disc behind the remote face, with the display name's monogram on it, so an image that never
/// arrives still reads as a bubble. When an avatar address is given, the picture is laid over the disc.
///
/// It is hidden from accessibility tools unless its parent asks for the monogram to be read and there is no
/// avatar. <see cref="Fit"/> shrinks a monogram that would spill out of the disc.
/// </summary>
public sealed class BubbleFallback : Grid
{
    readonly TextBlock _monogram;
    /// <summary>
    /// Every Fit starts from this full size, so one shrink never compounds onto another.
    /// </summary>
    readonly double _fontSize;

    public BubbleFallback(string displayName, Uri? avatarUrl, BubbleGradients.Paint gradient, double size = 72, bool readsMonogram = false)
    {
        // The disc only draws; pointer input passes through it to whatever lies beneath.
        IsHitTestVisible = false;
        // Only a parent that asks for the monogram, with no avatar to show, gets it announced.
        if (!readsMonogram || avatarUrl is not null)
            AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        // Children draw in the order they are added: the disc, then the monogram, then the avatar,
        // which covers the monogram once its picture loads.
        Children.Add(new Ellipse { Fill = BubblePaint.Linear(gradient) });

        _fontSize = new BubbleGeometry(size, 0).MonogramFontSize;
        _monogram = WebSurfaces.Text(
            BubbleViewLayout.Monogram(displayName), MacFace.Rounded, _fontSize, gradient.Ink,
            600, false, 0);
        _monogram.TextTrimming = TextTrimming.None;
        _monogram.HorizontalAlignment = HorizontalAlignment.Center;
        _monogram.VerticalAlignment = VerticalAlignment.Center;
        if (!readsMonogram || avatarUrl is not null)
            AutomationProperties.SetAccessibilityView(_monogram, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        Children.Add(_monogram);

        if (avatarUrl is { } url)
            Children.Add(new Ellipse
            {
                // Decoded at twice the bubble's size so high-DPI displays still have pixels to work with.
                Fill = new ImageBrush
                {
                    ImageSource = RemotePicture.Load(url, (int)Math.Ceiling(size * 2)),
                    Stretch = Stretch.UniformToFill,
                },
            });

        SizeChanged += (_, args) => Fit(args.NewSize.Width);
    }

    void Fit(double width)
    {
        // The monogram is put back to full size first, so the width measured next is its natural
        // one.
        TaltenorFont.Apply(_monogram, MacFace.Rounded, _fontSize, 600, 0);
        _monogram.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var naturalWidth = _monogram.DesiredSize.Width;
        // It already fits, or nothing has been measured yet, so it stays at full size.
        if (naturalWidth <= width || naturalWidth <= 0) return;
        // The font scales by the width ratio, but never below half: natural 60 in a 40 disc gives
        // 0.67×, while 200 in 40 stops at 0.5× and still spills.
        TaltenorFont.Apply(_monogram, MacFace.Rounded, _fontSize * Math.Max(0.5, width / naturalWidth), 600, 0);
    }
}
