using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;

namespace Taltenor.App.DesignSystem;

public sealed partial class WebButton
{
    /// <summary>
    /// Paints the button for its variant, size, hover and enabled state: fill and edge, label colour,
    /// label face, icon or spinner, and the name it reads as. Does nothing before the template applies.
    /// </summary>
    private void Refresh(bool animate)
    {
        // Property callbacks can run before OnApplyTemplate, and the parts are null until then.
        if (_fill is null || _label is null) return;
        // Hover changes animate over 0.12s; property changes apply at once.
        double duration = animate ? 0.12 : 0;
        bool enabled = IsEnabled;
        var size = Size;
        Height = size.Height();
        Padding = new Thickness(size.HorizontalPadding(), 0, size.HorizontalPadding(), 0);
        if (FillsWidth) HorizontalAlignment = HorizontalAlignment.Stretch;
        _fill.Radius = size.Radius();
        _fill.SetFillColor(Variant.Fill(_isHovered, enabled), duration);
        _fill.SetStrokeColor(Variant.Edge(enabled), duration);
        var foreground = WebPaint.Color(Variant.Foreground(_isHovered, enabled));
        _textBrush.Color = foreground;
        _label.Text = Title;
        _label.Visibility = string.IsNullOrEmpty(Title) ? Visibility.Collapsed : Visibility.Visible;
        TaltenorFont.Apply(_label, MacFace.Ui, size.FontSize(), TaltenorFont.Medium);
        _label.Foreground = _textBrush;
        RefreshIcon(size.IconSize(), foreground, duration);
        // An explicit label wins. While spinning, the button reads as working; otherwise it reads
        // its title.
        var name = _accessibleLabel ?? (IsSpinning ? Working.Text(Localization) : Title);
        AutomationProperties.SetName(this, name);
    }
}
