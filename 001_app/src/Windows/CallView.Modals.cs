/*
 * Keeps the call view's modal dialogs in step with session state. SyncModals derives one key for
 * each kind of modal from the session: a participant identity, "on", a recording block's text or a
 * roster event's time. Sync then compares that key with the one stored in _modals and only
 * dismisses or presents a dialog when the key differs. The two height helpers report the measured
 * heights of the knock card and the same-room notice, or null when there is nothing laid out to
 * measure.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

sealed partial class CallView
{
    // Each modal's presence follows the state it's asked for.
    void SyncModals()
    {
        Sync("remove", _session.PendingRemoval?.Identity, () =>
            _session.PendingRemoval is { } target ? CallViewHooks.RemoveParticipantModal(_context, target) : null);
        Sync("recording", _session.IsRecordingDialogOpen ? "on" : null, () => CallViewHooks.RecordingDialog(_context));
        Sync("schedule", _session.IsSchedulingFromChat ? "on" : null, () => CallViewHooks.ScheduleFromChatModal(_context));
        Sync("blocked", _session.RecordingBlock?.ToString(), () =>
            _session.RecordingBlock is { } block ? CallViewHooks.RecordingBlockedModal(_context, block) : null);
        Sync("consent", _session.IsRecordingConsentOpen ? "on" : null, () =>
            CallViewHooks.RecordingConsentModal(_context, _session.WorkspaceName ?? _context.RoomName ?? ""));
        // The key is the event time truncated to a whole number, so 12.7 gives "12": a later event
        // with a different whole value replaces the dialog.
        Sync("rosterContinue",
            _session.RosterContinueEvent is { } rosterEvent ? ((long)rosterEvent.At).ToString(CultureInfo.InvariantCulture) : null,
            () => RosterContinueDialog.Make(_context));
    }

    // One dialog at a time per kind: a new key replaces the one presented, a nil key closes it.
    void Sync(string kind, string? key, Func<WebModal?> make)
    {
        if (_modals.TryGetValue(kind, out var current))
        {
            // Same key: the presented dialog stays and is not rebuilt.
            if (current.Key == key) return;
            WebModalHost.Dismiss(this, current.View);
            _modals.Remove(kind);
        }
        // When make returns null nothing is stored, so the next sync with the same key calls make
        // again.
        if (key is null || make() is not { } view) return;
        _modals[kind] = (key, view);
        WebModalHost.Present(this, view);
    }

    /// <summary>
    /// Null when the card hasn't been measured yet, or when there are no visible knocks even though
    /// the card still has a height.
    /// </summary>
    double? MeasuredKnockHeight() =>
        _knock is { ActualHeight: > 0 } knocks && _session.VisibleKnocks.Count > 0 ? knocks.ActualHeight : null;

    double? MeasuredSameRoomHeight() =>
        _sameRoom is { ActualHeight: > 0 } notice && _session.SameRoomWarning is not null ? notice.ActualHeight : null;
}
