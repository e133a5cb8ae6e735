/*
 * Keeps the dock in step with the call. Redraw holds no state of its own: on every run it sets
 * each control's icon, flags, visibility, badge and localized label from the session, the chat and
 * reaction popovers and the localization, so calling it after any change is enough.
 */
using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

internal sealed partial class CallDock
{
    /// <summary>
    /// Brings every control to the call's state: the microphone and camera glyphs and names, the share
    /// control (the start menu, or the menu of running shares with its count), the open popovers, the chat
    /// toggle and its unread badge, recording (the start button, or the live button while recording), the
    /// lock, and the number of people in the call.
    /// </summary>
    private void Redraw()
    {
        var mic = _session.IsMicrophoneEnabled;
        _microphone.Surface.Icon = mic ? TaltenorIcon.Microphone : TaltenorIcon.NoMicrophone;
        // A muted microphone is drawn as a danger state.
        _microphone.Surface.IsDanger = !mic;
        SetLabel(_microphone, mic ? _l["room.controls.muteMic"] : _l["room.controls.unmuteMic"]);
        SetPickerLabel(_microphonePicker, _l["devices.audioSettings"]);

        var cam = _session.IsCameraEnabled;
        _camera.Surface.Icon = cam ? TaltenorIcon.Camera : TaltenorIcon.CameraOff;
        _camera.Surface.IsDanger = !cam;
        SetLabel(_camera, cam ? _l["room.controls.stopCamera"] : _l["room.controls.startCamera"]);
        SetPickerLabel(_cameraPicker, _l["devices.videoSettings"]);

        var shares = LocalShares;
        // From the number of local shares and whether more screens can be shared, this picks
        // either the start menu or the menu of running shares; only one is visible, and the
        // running menu is closed when it is hidden.
        var shareControl = BubbleClusterView.ShareControlShown(shares.Count, _session.CanShareMoreScreens);
        _shareStart.Visibility = shareControl.IsStartMenu ? Visibility.Visible : Visibility.Collapsed;
        _shareStart.Label = _l["room.controls.shareEntireScreen"];
        _shareStart.IsMenuEnabled = shareControl.IsStartEnabled;
        _shareMenu.Visibility = shareControl.IsStartMenu ? Visibility.Collapsed : Visibility.Visible;
        if (shareControl.IsStartMenu) _shareMenu.Close();
        _shareSurface.Badge = BubbleClusterView.ShareBadge(shares.Count);
        SetLabel(_shareMenu, _l["room.controls.screenShareMenu"]);

        _drawButton.IsActive = _session.IsDrawingEnabled;
        _reactButton.IsActive = _react.IsOpen;
        SetLabel(_reactButton, _l["room.controls.react"]);

        _chat.IsActive = _context.Chat.IsOpen;
        _chat.Surface.Badge = BubbleClusterView.UnreadBadge(_session.Chat.UnreadCount);
        SetLabel(_chat, _l["floating.chat"]);

        var recordingBlocked = _session.IsRecordingBlockedByPlan;
        // The start button appears only when recording is allowed and not running, and the live
        // button only while recording.
        _record.Visibility = _session.CanRecord && !_session.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        _recordingLive.Visibility = _session.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        _recordButton.Surface.IsBlocked = recordingBlocked;
        _recordButton.IsActive = _record.IsOpen;
        // Disabled while recording is changing, except when the plan blocks recording; the label
        // then reads as unavailable.
        _recordButton.IsEnabled = !_session.IsChangingRecording || recordingBlocked;
        SetLabel(_recordButton, recordingBlocked ? _l["room.controls.recordingUnavailable"] : _l["room.controls.startRecording"]);

        _lock.IsActive = _session.IsCallLocked;
        _lock.Surface.Icon = _session.IsCallLocked ? TaltenorIcon.Lock : TaltenorIcon.LockOpen;
        SetLabel(_lock, _l["macApp.menu.roomLocked"]);

        var people = _session.Participants.Count;
        // The count badge is rebuilt on every redraw, with text pluralised by FormatCount for the
        // current number.
        _count.Children.Clear();
        _count.Children.Add(new GlassCountBadge(TaltenorIcon.People, people, _l.FormatCount("room.recording.island.people", people)));

        SetLabel(_leave, _l["floating.leaveCall"]);
    }
}
