using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Taltenor.App.Windows;

/// <summary>
/// Automation peer for a view: reports it as a group named after its type, and can
/// reorder its children for assistive technology.
/// </summary>
public sealed class ViewAutomationPeer : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer
{
  readonly Func<IList<AutomationPeer>, IList<AutomationPeer>>? _readingOrder;

  public ViewAutomationPeer(FrameworkElement owner, Func<IList<AutomationPeer>, IList<AutomationPeer>>? readingOrder = null)
    : base(owner) => _readingOrder = readingOrder;

  protected override IList<AutomationPeer>? GetChildrenCore()
  {
    var children = base.GetChildrenCore();
    // Reordering runs only when the base returns children; null passes through unchanged.
    return _readingOrder is not null && children is not null ? _readingOrder(children) : children;
  }

  protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
  /// <summary>
  /// The runtime type name, for example "SignInView" for a sign-in view.
  /// </summary>
  protected override string GetClassNameCore() => Owner.GetType().Name;
  /// <summary>
  /// Listed in both the control and the content views of the automation tree.
  /// </summary>
  protected override bool IsControlElementCore() => true;
  protected override bool IsContentElementCore() => true;
}
