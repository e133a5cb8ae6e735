/*
 * Automation peer that reports its owner as one group whose bounds cover all child peers. Each
 * child's bounds are widened to an uncut frame when AutomationFrames supplies one, and empty ones
 * are skipped. The rest are merged into one rectangle.
 */
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>
/// Groups a set of named views under one accessible item whose bounds are the union
/// of its children's bounds.
/// </summary>
public sealed class UnionGroupPeer : FrameworkElementAutomationPeer {
    /// <summary>
    /// Optional class name for automation; when null the owner's runtime type name is used.
    /// </summary>
    private readonly string? _className;

    public UnionGroupPeer(FrameworkElement owner, string? className = null) : base(owner) {
        _className = className;
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override string GetClassNameCore() => _className ?? Owner.GetType().Name;
    protected override bool IsControlElementCore() => true;
    protected override Rect GetBoundingRectangleCore() {
        Rect? union = null;
        // A null child list is treated as empty.
        foreach (var child in GetChildren() ?? []) {
            var bounds = child.GetBoundingRectangle();
            // When the child's element has an uncut frame, that frame replaces the reported
            // bounds.
            if (child is FrameworkElementAutomationPeer { Owner: FrameworkElement owner }
                && AutomationFrames.UncutFor(owner, bounds, 1.5) is { } whole) {
                bounds = whole;
            }
            // A child is skipped only when both width and height are zero or less.
            if (bounds.Width <= 0 && bounds.Height <= 0) continue;
            if (union is not { } present) {
                union = bounds;
                continue;
            }
            // For example (0,0,10,10) and (5,5,10,10) merge to (0,0,15,15).
            var left = System.Math.Min(present.X, bounds.X);
            var top = System.Math.Min(present.Y, bounds.Y);
            union = new Rect(
                left,
                top,
                System.Math.Max(present.X + present.Width, bounds.X + bounds.Width) - left,
                System.Math.Max(present.Y + present.Height, bounds.Y + bounds.Height) - top);
        }
        // With no usable child the peer falls back to its own default bounds.
        return union ?? base.GetBoundingRectangleCore();
    }
}
