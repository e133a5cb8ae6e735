using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Hosting;
using System.Linq;
using Windows.Graphics;

namespace Taltenor.App.DesignSystem;

/// Keeps keyboard focus inside an island: when Tab or Shift+Tab asks to leave past its first
/// or last stop, focus is sent back into the island through <c>NavigateFocus</c>.
public static class IslandFocus
{
    /// <summary>
    /// Only First and Last wrap focus back in; any other reason lets focus leave. The move is
    /// queued on this thread, not made inside the handler, and is dropped when no queue exists.
    /// </summary>
    public static void ComesRound(DesktopWindowXamlSource source)
    {
        source.TakeFocusRequested += (sender, args) =>
        {
            var reason = args.Request.Reason;
            if (reason is not (XamlSourceFocusNavigationReason.Last
                or XamlSourceFocusNavigationReason.First)) return;
            DispatcherQueue.GetForCurrentThread()?.TryEnqueue(DispatcherQueuePriority.Normal,
                () => sender.NavigateFocus(new XamlSourceFocusNavigationRequest(reason)));
        };
    }
}
