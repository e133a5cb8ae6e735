using Taltenor.Core.CallKitCore;
using CoreCallView = Taltenor.Core.Windows.CallView;

namespace Taltenor.App.Windows;

sealed partial class CallView
{
    /// <summary>
    /// What the top of the stage holds now, for the field to sit under it: reconnecting, the recording
    /// prompt, the device, share and events notices, the same-room warning and the knocks, with the
    /// heights measured so far, and the island while it shows an event.
    /// </summary>
    CoreCallView.TopNotices TopNoticesNow() => new(
        IsReconnecting: _session.CurrentState is CallSession.State.Reconnecting,
        HasRecordingPrompt: _session.CurrentRecordingPrompt is not null,
        HasDeviceNotice: _session.DeviceNotice is not null,
        HasShareError: _session.Sharing.LastError is not null,
        HasEventsNotice: _session.EventsNotice is not null,
        ShowsSameRoomNotice: _session.SameRoomWarning is not null,
        MeasuredSameRoomNoticeHeight: MeasuredSameRoomHeight(),
        ShowsIsland: _context.Island.Layout(_session.SharedRoomEvents).visible,
        Knocks: _session.VisibleKnocks.Count,
        MeasuredKnockHeight: MeasuredKnockHeight());
}
