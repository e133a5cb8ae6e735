using auto = Microsoft.UI.Xaml.Automation;
using framework = Microsoft.UI.Xaml.FrameworkElement;

using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>An automation group for an island part; it hides its children while told it is hidden.</summary>
internal sealed class IslandGroupPeer : auto.Peers.FrameworkElementAutomationPeer
{
    private readonly Func<bool>? _isHidden;

    public IslandGroupPeer(framework owner, Func<bool>? isHidden = null) : base(owner)
    {
        _isHidden = isHidden;
    }

    protected override auto.Peers.AutomationControlType GetAutomationControlTypeCore() =>
        auto.Peers.AutomationControlType.Group;

    protected override string GetClassNameCore() => "IslandGroup";

    protected override bool IsControlElementCore() => true;

    protected override bool IsContentElementCore() => true;

    /// <summary>
    /// While the callback reports hidden, no children are exposed; with no callback, the base
    /// children are always returned.
    /// </summary>
    protected override IList<auto.Peers.AutomationPeer> GetChildrenCore() =>
        _isHidden?.Invoke() == true ? new List<auto.Peers.AutomationPeer>() : base.GetChildrenCore();

    /// <summary>An empty frame falls back to where the element sits.</summary>
    protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
    {
        var frame = base.GetBoundingRectangleCore();
        // Only a frame that is zero in both width and height takes the fallback.
        if (frame.Width > 0 || frame.Height > 0) return frame;
        // If no position is found, the empty base frame stands.
        return AutomationFrames.EmptyAt((framework)Owner) ?? frame;
    }
}
