/*
 * A 32-pixel-high button that layers a rounded fill, a horizontal icon-and-label row and a top
 * rectangle used by a focus ring. The fill color follows the hover state reported through
 * OnStateChanged, and Title keeps the visible label and the automation name in step.
 */
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ColorTokens = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

/// <summary>
/// Rectangular icon+label button.
/// </summary>
public sealed class MeetingPanelButton : PlainButton
{
    private readonly TextBlock _label;
    private readonly ContinuousRectangle _fill = new()
    {
        Radius = 12,
    };

    public MeetingPanelButton(TaltenorIcon symbol)
    {
        var content = new Grid { Height = 32 };
        // Added first, so the fill is drawn beneath the icon and label.
        content.Children.Add(_fill);

        var row = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var icon = IconView.Create(symbol, 12, Web.Ink);
        icon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon);

        _label = WebSurfaces.Text("", MacFace.Ui, 13, Web.Ink, 500);
        _label.VerticalAlignment = VerticalAlignment.Center;
        // Hidden from the automation tree because the button itself carries the same text as its
        // name through Title.
        AutomationProperties.SetAccessibilityView(_label, AccessibilityView.Raw);
        // Text is set later (Title).
        _label.TextTrimming = TextTrimming.None;
        row.Children.Add(_label);
        content.Children.Add(row);

        // Added last, so the focus ring drawn on it sits above the row.
        var top = new ContinuousRectangle();
        content.Children.Add(top);
        _ = new FocusRing(this, top, 12, ColorTokens.Accent);

        Content = content;
        Height = 32;
        // Sets the fill for the current hover state before the button is first shown.
        OnStateChanged(false);
    }

    public string Title
    {
        get => _label.Text;
        set
        {
            _label.Text = value;
            // Keeps screen readers in step with the visible label.
            AutomationProperties.SetName(this, value);
        }
    }

    protected override void OnStateChanged(bool animate)
    {
        _fill?.SetFillColor(
            IsHovered ? ColorTokens.Hover : ColorTokens.Elevated,
            0);
    }
}
