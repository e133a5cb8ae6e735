using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A grid that a screen reader enters as one named group — or, for a grid of choices, as a list —
/// so its controls are read as parts of it. <see cref="Label"/> is the name it reads.
/// </summary>
public class GroupPanel : Grid
{
    private readonly bool _isList;

    /// <summary>
    /// List or group is fixed when the panel is built.
    /// </summary>
    public GroupPanel(bool isList) => _isList = isList;

    /// <summary>The name the group reads as.</summary>
    public string Label
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

    private sealed class GroupPeer(GroupPanel owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            owner._isList ? AutomationControlType.List : AutomationControlType.Group;

        /// <summary>
        /// The class name is always GroupPanel, even for a subclass.
        /// </summary>
        protected override string GetClassNameCore() => nameof(GroupPanel);

        /// <summary>
        /// As a control element, the panel appears in the control view, where screen readers enter
        /// it as a group or list.
        /// </summary>
        protected override bool IsControlElementCore() => true;
    }
}
