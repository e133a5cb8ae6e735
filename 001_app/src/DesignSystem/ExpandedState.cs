using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// What a button that opens or closes something should announce.
///
/// It is reported through the ExpandCollapse pattern: true and false map to
/// Expanded and Collapsed. A control that toggles nothing passes null and
/// reports no pattern at all.
/// </summary>
internal sealed class ExpandedState
{
    public bool? Value { get; private set; }

    public void Set(Button owner, bool? value)
    {
        if (Value == value)
        {
            return;
        }
        var was = Value;
        Value = value;

        // Only a change between expanded and collapsed is raised; to or from
        // null the pattern itself appears or goes.
        if (was is { } from && value is { } to
            && FrameworkElementAutomationPeer.FromElement(owner) is { } peer)
        {
            peer.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty, State(from), State(to));
        }
    }

    public static ExpandCollapseState State(bool expanded)
        => expanded ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
}

internal class ExpandableButtonPeer(Button owner, ExpandedState expanded)
    : ButtonAutomationPeer(owner), IExpandCollapseProvider
{
    public ExpandCollapseState ExpandCollapseState
        => ExpandedState.State(expanded.Value ?? false);

    public void Expand()
    {
        if (expanded.Value == false)
        {
            Invoke();
        }
    }

    public void Collapse()
    {
        if (expanded.Value == true)
        {
            Invoke();
        }
    }

    protected override object? GetPatternCore(PatternInterface patternInterface)
        => patternInterface != PatternInterface.ExpandCollapse
            ? base.GetPatternCore(patternInterface)
            : expanded.Value is not null ? this : null;
}
