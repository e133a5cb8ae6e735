/*
 * Draws a round avatar of fixed diameter, which is a background circle with the monogram over it
 * and, when a URL is given, a circle filled with the remote image stacked on top so that the
 * picture covers the letters. An optional status dot sits at the bottom-right, and its halo
 * separates it from the picture. The monogram is shrunk to fit whenever the size changes. Its
 * automation peer exposes the avatar as one element named after the person, with no children.
 */
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Color = global::Windows.UI.Color;

namespace Taltenor.App.DesignSystem;

/// <summary>A monogram - or remote image - inside a circle, with an optional presence dot.</summary>
public sealed class WebAvatar : Grid
{
    private readonly TextBlock _monogram;
    private readonly double _fontSize;

    public WebAvatar(string name, Uri? url = null, WebAvatarSize size = WebAvatarSize.Lg,
                     WebAvatarStatus? status = null, int maxInitials = 2)
    {
        // Kept in a private property, because the peer reads it later through GetNameCore.
        Name_ = name;
        double diameter = WebAvatarMetrics.Diameter(size);
        _fontSize = WebAvatarMetrics.FontSize(size);
        Width = diameter;
        Height = diameter;

        var avatar = new Grid { Width = diameter, Height = diameter };
        avatar.Children.Add(new CircleShape { Fill = WebPaint.Brush(Web.BgElevated) });

        // The weight of 500 must match the one FitMonogram reapplies, or refitting would change
        // the weight as well as the size.
        _monogram = WebSurfaces.Text(WebAvatarMetrics.Monogram(name, maxInitials), MacFace.Ui, _fontSize,
                                     Web.InkSubtle, 500);
        _monogram.HorizontalAlignment = HorizontalAlignment.Center;
        _monogram.VerticalAlignment = VerticalAlignment.Center;
        _monogram.TextTrimming = TextTrimming.Clip;
        avatar.Children.Add(_monogram);

        // Added after the monogram so that the image is drawn over it; the letters show only where
        // the image leaves the circle uncovered.
        if (url is not null)
            avatar.Children.Add(new CircleShape
            {
                Fill = new ImageBrush
                {
                    ImageSource = RemotePicture.Load(url, (int)(diameter * 2)),
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                },
            });

        Children.Add(avatar);

        // The dot is a child of the outer grid rather than of the avatar, so it is aligned to the
        // bottom-right corner of the whole control.
        if (status is { } s)
        {
            double dot = WebAvatarMetrics.DotDiameter(size);
            var marker = new Grid
            { Width = dot, Height = dot, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
            marker.Children.Add(new CircleShape { Fill = WebPaint.Brush(WebAvatarMetrics.Colour(s)) });
            // A halo the colour of the background, so the dot reads against the picture.
            marker.Children.Add(new CircleShape { Stroke = WebPaint.Brush(Web.Bg), StrokeThickness = 2 });
            Children.Add(marker);
        }

        AutomationProperties.SetName(this, name);
        // The handler captures the constructor's diameter, so the fit is always against the circle
        // and not against whatever size layout gives the grid.
        SizeChanged += (_, _) => FitMonogram(diameter);
    }

    /// <summary>
    /// Keep the monogram inside the circle, however the letters are shaped. Wide initials are
    /// stepped down until they fit 4px inside the edge.
    /// </summary>
    private void FitMonogram(double diameter)
    {
        double limit = diameter - 4;
        // The base size is reapplied before measuring, so each fit starts from the full size and
        // earlier shrinks don't compound.
        TaltenorFont.Apply(_monogram, MacFace.Ui, _fontSize, 500);
        _monogram.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        double shaped = _monogram.DesiredSize.Width;
        // A zero width, as with empty initials, returns here rather than dividing by zero below.
        if (shaped <= limit || shaped <= 0) return;
        // For example, a diameter of 40 gives a limit of 36; a shaped width of 45 gives a scale of
        // 0.8. A width of 72 would give 0.5, which is clamped to 0.7, and the Clip trimming then
        // cuts whatever still overflows.
        TaltenorFont.Apply(_monogram, MacFace.Ui, _fontSize * Math.Max(0.7, limit / shaped), 500);
    }

    private string Name_ { get; }

    protected override AutomationPeer OnCreateAutomationPeer() => new AvatarPeer(this);

    private sealed class AvatarPeer(WebAvatar owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
        protected override bool IsControlElementCore() => true;
        protected override string GetNameCore() => owner.Name_;
        /// <summary>
        /// With no children, the monogram text is never announced as a separate element.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => [];
    }
}
