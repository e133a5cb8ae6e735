/*
 * Builds a decorative backdrop that ignores input and stays out of the automation tree. The
 * gradient stops are kept as objects so Paint can recolour them in place. Paint is passed,
 * together with this element, to AppTheme.Follow.
 */
using Windows.Graphics;
using Windows.UI;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Microsoft.UI.Xaml.Automation.Peers;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace Taltenor.App.Windows;

// A centred cover image that fills the area, under a top-to-bottom veil in the workspace background colour.
sealed class WorkspaceBackground : Grid
{
    public WorkspaceBackground(ImageSource picture)
    {
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // UniformToFill scales the picture to cover the whole area, cropping the overflow on one
        // axis.
        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Source              = picture,
            Stretch             = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        Children.Add(image);

        var bg = Tokens.Colors.Bg;
        var top    = new GradientStop { Offset = 0    };
        var middle = new GradientStop { Offset = 0.5  };
        var bottom = new GradientStop { Offset = 1    };
        // Paint changes the existing stops, so the brush itself never has to be rebuilt.
        void Paint()
        {
            top.Color    = WebPaint.Color(bg.Opacity(0.46));
            middle.Color = WebPaint.Color(bg.Opacity(0.66));
            bottom.Color = WebPaint.Color(bg.Opacity(0.84));
        }

        Paint();
        Children.Add(new Rectangle
        {
            Fill = new LinearGradientBrush
            {
                StartPoint = new global::Windows.Foundation.Point(0.5, 0),
                EndPoint   = new global::Windows.Foundation.Point(0.5, 1),
                GradientStops = { top, middle, bottom },
            },
        });

        AppTheme.Follow(this, Paint);

        // A UniformToFill picture can draw beyond the grid's bounds, so the clip is reset to the
        // new size on every resize.
        SizeChanged += (_, args) => Clip = new RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height) };
    }
}
