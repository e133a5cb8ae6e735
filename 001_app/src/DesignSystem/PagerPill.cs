using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The pill that pages a field of bubbles: back and forward, each enabled only while there is a page
/// that way.
/// </summary>
public sealed class PagerPill : Grid
{
    private readonly WebIconButton _back;
    private readonly WebIconButton _forward;

    public PagerPill(Localization l, bool canGoBack, bool canGoForward, Action back, Action forward)
    {
        // Fill first, the hairline stroke over it, then the button row on top.
        Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Web.BgSurface.Opacity(0.95)) });
        Children.Add(new CapsuleShape { Stroke = WebPaint.Brush(Web.Hairline(0.08)), StrokeThickness = Web.HairlineWidth });
        _back = new WebIconButton(l["workspace.overview.previousPage"], TaltenorIcon.ChevronLeft, WebControlSize.Sm);
        _forward = new WebIconButton(l["workspace.overview.nextPage"], TaltenorIcon.ChevronRight, WebControlSize.Sm);
        // Wrapped so the caller's actions need not take the click arguments.
        _back.Click += (_, _) => back();
        _forward.Click += (_, _) => forward();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(4) };
        row.Children.Add(_back);
        row.Children.Add(_forward);
        Children.Add(row);
        // Sets the starting enabled state. Callers call Update again as the page changes, rather
        // than rebuilding the pill.
        Update(canGoBack, canGoForward);
    }

    /// <summary>Enables each way that has a page.</summary>
    public void Update(bool canGoBack, bool canGoForward)
    {
        _back.IsEnabled = canGoBack;
        _forward.IsEnabled = canGoForward;
    }
}
