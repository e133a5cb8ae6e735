using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Taltenor.App.Windows;

// The container of the thread's rows, exposed to automation as a group
// through the shared union peer.
internal sealed class ThreadRows : StackPanel
{
    /// <summary>
    /// Automation sees this panel through UnionGroupPeer, not StackPanel's default peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new UnionGroupPeer(this, "MacOpaqueProviderGroup");
}
