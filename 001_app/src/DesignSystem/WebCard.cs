using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The web's settings card: a rounded surface with a heading, an optional line under it, and a body
/// the caller fills.
/// </summary>
public sealed class WebCard : Grid
{
    private readonly ContinuousRectangle _surface;

    /// <summary>The card's content, under its heading.</summary>
    public Panel Body { get; } = new StackPanel { Spacing = 16 };

    /// <summary>The heading line.</summary>
    public TextBlock? Heading { get; }

    /// <summary>The card's heading, its line under it at <paramref name="subtitleSize"/>, and the heading's size.</summary>
    public WebCard(string heading, string? subtitle = null, double subtitleSize = 14, int headingSize = 16)
    {
        // The surface is added first so the hairline and the content added after it are drawn on
        // top of it.
        _surface = new ContinuousRectangle { Radius = Web.CardRadius, Fill = WebPaint.Brush(Web.RoomCard) };
        Children.Add(_surface);
        // The hairline uses the card's radius so the edge follows the rounded corners of the
        // surface.
        Children.Add(WebSurfaces.Hairline(Web.BorderOpacity, Web.CardRadius));
        var column = new StackPanel { Spacing = 16, Padding = new Thickness(24) };
        var header = new StackPanel { Spacing = 4 };
        Heading = WebSurfaces.Text(heading, MacFace.Display, headingSize, Web.Ink, 600, true);
        header.Children.Add(Heading);
        // A null or empty subtitle adds no second line, so the header holds only the heading.
        if (!string.IsNullOrEmpty(subtitle))
        {
            header.Children.Add(WebSurfaces.Text(subtitle, MacFace.Ui, subtitleSize, Web.InkMuted, 400, true));
        }
        column.Children.Add(header);
        column.Children.Add(Body);
        Children.Add(column);
    }

    /// <summary>How the surface's corners are drawn.</summary>
    public RoundedCornerStyle CornerStyle
    {
        // Only the surface takes this style; the hairline is left as it was built.
        get => _surface.CornerStyle;
        set => _surface.CornerStyle = value;
    }
}
