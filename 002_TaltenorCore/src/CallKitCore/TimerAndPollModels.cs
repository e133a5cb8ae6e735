// RecordingModels.swift + EventModels.swift — the room-event contracts the
// action layer needs: timer controls (`timer:*`), poll vote refusals, and
// the timer and poll bounds.

using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The requester's control over a timer event
/// (<c>sharedMeetingTimerControlSchema</c>). Unknown controls drop on
/// receipt, where the server deduplicates and silently ignores so quick
/// controller taps cannot race.
/// </summary>
public enum TimerControl
{
    /// <summary>Pause; a second pause reuses the first one.</summary>
    Pause,

    /// <summary>Resume; a second resume reuses the first one.</summary>
    Resume,

    /// <summary>Add one minute; coalesced by the server.</summary>
    AddMinute,

    /// <summary>Stop; serializes through the server so an already-stopped
    /// timer is not stopped again.</summary>
    Stop,
}

/// <summary>
/// Why a poll vote was not taken.
/// </summary>
public enum PollVoteRefusal
{
    /// <summary>The viewer already voted.</summary>
    Voted,

    /// <summary>The poll is closed.</summary>
    Closed,

    /// <summary>The vote could not be sent.</summary>
    Failed,
}

/// <summary>
/// The timer and poll bounds.
/// </summary>
public static class RoomEventLimits
{
    /// <summary>The longest timer, 59 minutes 59 seconds in milliseconds.</summary>
    public const double TimerMaxMs = 3_599_000d;

    /// <summary>The fewest answers a poll may have.</summary>
    public const int PollMinAnswers = 2;

    /// <summary>The most answers a poll may have.</summary>
    public const int PollMaxAnswers = 8;
}
