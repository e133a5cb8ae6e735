/*
 * The constructor builds the row once from a TaltenorMenuSlider: a two-column line with the label
 * stretching and the value text sized to fit, then a slider whose range and step come from the
 * control. After that, only the slider's ValueChanged handler changes anything. It rounds the new
 * value to a whole percent, rewrites the value text and passes the percent to OnChange.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A menu row that holds a slider: its label and current value on one line, the slider under it. Each
/// step of the slider reports its percent through the control's <c>OnChange</c>.
/// </summary>
internal sealed class TaltenorMenuSliderRow : StackPanel
{
    public TaltenorMenuSliderRow(TaltenorMenuSlider control, MenuPalette palette, MenuRow row)
    {
        Spacing = 2;
        Padding = new Thickness(11, 4, 11, 5);
        var line = new Grid();
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = new TextBlock { Text = control.Label, FontFamily = TaltenorMenuView.MenuFont, FontSize = 14, Foreground = new SolidColorBrush(palette.Text) };
        // The value text is formatted from control.Percent only here; after this it follows the
        // slider through the handler below.
        var value = new TextBlock { Text = control.ValueText(control.Percent), FontFamily = TaltenorMenuView.MenuFont, FontSize = 14, Foreground = new SolidColorBrush(palette.Secondary) };
        Grid.SetColumn(value, 1);
        line.Children.Add(label);
        line.Children.Add(value);
        Children.Add(line);

        // Minimum and Maximum come before Value in the initializer so Value is not clamped to the
        // slider's default range first: with a maximum of 200, setting 150 before the maximum
        // would leave 100.
        var slider = new Slider
        {
            Minimum = control.MinimumPercent,
            Maximum = control.MaximumPercent,
            StepFrequency = control.StepPercent,
            SmallChange = control.StepPercent,
            Value = control.Percent,
            IsThumbToolTipEnabled = false,
        };
        AutomationProperties.SetName(slider, control.AccessibilityLabel);
        // The handler is attached after Value is set, so building the row never calls OnChange.
        slider.ValueChanged += (_, args) =>
        {
            // The slider reports a double, so a drag landing at 42.6 is read as 43 for both the
            // text and OnChange.
            var percent = (int)Math.Round(args.NewValue);
            value.Text = control.ValueText(percent);
            control.OnChange(percent);
        };
        Children.Add(slider);
    }
}
