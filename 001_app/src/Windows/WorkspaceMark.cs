using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>A workspace's mark where one is picked from a list: the sidebar's bubble at a row's size.</summary>
internal static class WorkspaceMark
{
    public const double PickerDiameter = 20;

    public static FrameworkElement Picker(string name) => new WorkspaceBubbleMark(name, null, PickerDiameter)
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
    };
}
