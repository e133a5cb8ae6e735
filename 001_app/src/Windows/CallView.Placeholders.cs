using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

sealed partial class CallView
{
    // Stand-in for a cell no hook builds; it keeps the cell's shape.
    internal static class Placeholders
    {
        /// <summary>
        /// Width and height are both size, so the placeholder is a circle of that diameter, filled
        /// with the elevated colour.
        /// </summary>
        public static FrameworkElement Cell(double size)
        {
            var ellipse = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = WebPaint.Brush(Colors.Elevated),
            };
            // An ellipse is not content, so the cell contributes no element of its own.
            AutomationProperties.SetAccessibilityView(ellipse, AccessibilityView.Raw);
            return ellipse;
        }
    }
}
