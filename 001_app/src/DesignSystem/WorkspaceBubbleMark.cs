using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Windows;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A workspace bubble as a mark rather than a button: the same plan-tinted circle
/// with its initials, at any diameter.
///
/// <para>A mark, so out of the automation tree and free to sit over anything.</para>
/// </summary>
public sealed class WorkspaceBubbleMark : Grid
{
    public WorkspaceBubbleMark(string name, WorkspacePlan? plan, double diameter = WorkspaceBubble.Diameter)
    {
        Width = diameter;
        Height = diameter;
        // A mark lets pointer input fall through to whatever lies beneath.
        IsHitTestVisible = false;

        var (fill, text) = AppSidebar.BubblePaint(plan);
        Children.Add(new CircleShape
        {
            Fill = WebPaint.Brush(fill),
            Stroke = WebPaint.Brush(Web.Hairline(0.12)),
            StrokeThickness = 1,
        });

        // 13pt initials on the 32pt bubble, scaled with it rather than pinned — the same
        // proportion the sidebar rail's bubble uses, so the two readings keep one size.
        var font = diameter * 13 / 32;

        // Tracking is 1% of the font size. At the default 32 that is 13 × 0.01 = 0.13, the value
        // `WorkspaceBubble` pins. At a 48 diameter the font is 19.5.
        var initials = WebSurfaces.Text(
            WorkspaceInitials.Make(name), MacFace.Ui, font, text, 700, italic: false, tracking: font * 0.01
        );
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        // The glyph is the label's expression on the plan's fill; the label carries it.
        initials.TextTrimming = TextTrimming.None;
        Children.Add(initials);

        // Both the grid and the initials leave the automation tree, so the mark exposes nothing.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(initials, AccessibilityView.Raw);
    }
}
