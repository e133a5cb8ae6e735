using System;

namespace Taltenor.Core.APIClient;

/// The hyphenated `POST /kiosk/timer/{X}` path segment for each timer-control
/// action, mirroring iOS `Endpoint.timerControl`'s `control.pathComponent`
/// (TaltenorTypes/MeetingTimer.swift): "pause" | "resume" | "add-minute" | "stop".
/// Mirrors the server's `TimerState.pathComponent`. Exact-match string contract.
public static class TimerControlPath
{
    /// <summary>
    /// Each string must match the server exactly. A value outside the four named members, such as a
    /// cast integer, throws instead of producing a path, so a new TimerControl member needs its own
    /// arm here.
    /// </summary>
    public static string PathComponent(this CallKitCore.TimerControl control) => control switch
    {
        CallKitCore.TimerControl.Pause     => "pause",
        CallKitCore.TimerControl.Resume    => "resume",
        CallKitCore.TimerControl.AddMinute => "add-minute",
        CallKitCore.TimerControl.Stop      => "stop",
        _ => throw new ArgumentOutOfRangeException(nameof(control)),
    };
}

/// `POST /api/kiosk/roster/change` request body, mirroring iOS
/// `RosterChangeRequest` (TaltenorMac/Views/RoomContentView.swift:1628):
/// exactly `{outcome}` where `outcome` is one of "on-my-way" / "running-late"
/// / "got-out-earlier". No generic `Status` value exists on the wire; the
/// iPhone's `cancel` sentinel never reaches this path on macOS.
public sealed record RosterChangeRequest(CallKitCore.RosterChangePress Outcome) { }
