using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Taltenor.App;

/// Speaks a sentence through the screen reader, from the element it concerns: a notification
/// event raised on that element's automation peer, the way <see cref="DesignSystem.LiveRegion"/> speaks.
public static class AccessibilityAnnouncer
{
    /// The surface in front (the floating panel or the main window's content), for sentences that belong to no element.
    public static Func<UIElement?>? FrontSurface { get; set; }

    public static void Announce(UIElement element, string text, bool assertive = false)
    {
        // Blank text is never spoken, and an element with no XamlRoot is not in a live visual
        // tree, so nothing is raised for it.
        if (string.IsNullOrWhiteSpace(text) || element.XamlRoot is null)
        {
            return;
        }
        // Reuses the element's existing peer, and creates one only when it has none.
        var peer = FrameworkElementAutomationPeer.FromElement(element)
                ?? FrameworkElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
            assertive ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.MostRecent,
            text, "taltenor.announce");
    }
}
