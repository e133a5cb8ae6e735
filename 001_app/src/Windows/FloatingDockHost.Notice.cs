using Microsoft.UI.Xaml;
using Taltenor.Core.Windows;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

internal sealed partial class FloatingDockHost
{
    /// <summary>
    /// Puts the one notice the floating dock shows in its slot, in the order the shared rule gives:
    /// reconnecting, then the same-room warning, the events notice, the device notice and the share error.
    /// A notice whose words did not change keeps its view.
    /// </summary>
    private void RedrawNotice()
    {
        // The error is read once, so the flag and the capsule text come from the same value.
        var shareError = _session.Sharing.LastError;
        var notice = BubbleClusterView.NoticeShown(
            isLocked: false,
            isReconnecting: _session.CurrentState is Taltenor.Core.CallKitCore.CallSession.State.Reconnecting,
            hasSameRoomWarning: _session.SameRoomWarning is not null,
            hasEventsNotice: _session.EventsNotice is not null,
            hasShareError: shareError is not null,
            hasDeviceNotice: _session.DeviceNotice is not null);
        // Capsules keep their view while the text is unchanged. The reconnecting banner is kept
        // while the rejoining flag holds. The same-room notice is built once and reused for the
        // host's lifetime.
        FrameworkElement? view = notice switch
        {
            BubbleClusterView.Notice.Reconnecting => Reconnecting(),
            BubbleClusterView.Notice.SameRoom => _sameRoom ??= new SameRoomNotice(_session, _context.Localization, true),
            BubbleClusterView.Notice.Events => Capsule(ref _eventsNotice, _session.EventsNotice!),
            BubbleClusterView.Notice.Device => Capsule(ref _deviceNotice, _session.DeviceNotice!),
            BubbleClusterView.Notice.ShareError => Capsule(ref _shareNotice, shareError!),
            _ => null,
        };
        // When no notice applies, view is null and Place empties the slot.
        Place(_notice, view!);
    }
}
