using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The mid-meeting roster change: decided in place from the timeline
/// conversation, never a call intent. OPEN while the viewer can still
/// continue; RESOLVED once a decision arrived or the window timed out.
/// </summary>
public static class RosterChange
{
    /// Agreed wire constants.
    public const string Id = "roster";
    /// <summary>
    /// A decision or a timed-out window stays shown as Done for this long after its own time; a
    /// decision at 5000 shows until 8000.
    /// </summary>
    public const double ConfirmMs = 3_000;
    public const int NamesMax = 3;
    public const double WindowMs = 60_000;
    public const int FloatingMaxPeople = 3;

    /// Auto-fold after 8s.
    public static readonly TimeSpan AutoFold = TimeSpan.FromSeconds(8);

    /// The continue dialog shows only for the asked-for window while that window
    /// is still open and the viewer can continue it.
    public static RosterEvent? ContinueDialog(RosterEvent? roster, double? askedFor) =>
        askedFor is not { } asked || roster is not { State: RosterEvent.RosterState.Open { CanContinue: true } } || roster.At != asked
            ? null
            : roster;

    /// A window's whole identity: the window records are immutable (edge-triggered
    /// posting depends there being one per edge), so identity and re-deliveries are
    /// full content equality - the relay's roster.js key.
    public static string Key(double firstChangeAt, double endsAt, IReadOnlyList<RosterPerson> joined, IReadOnlyList<RosterPerson> left)
    {
        // Only identities enter the key, so a renamed person does not turn a re-delivery into a
        // new window.
        static string Ids(IReadOnlyList<RosterPerson> people) => string.Join(",", people.Select(person => person.Identity));
        // Times come from ParseTime already as whole ms, so the cast drops nothing; a window reads
        // like "1000|61000|a,b|c".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(long)firstChangeAt}|{(long)endsAt}|{Ids(joined)}|{Ids(left)}");
    }

    public static string Key(RosterChangeMeta change) => Key(change.FirstChangeAt, change.EndsAt, change.Joined, change.Left);

    /// Carry the last change across beats so a single dropped read can't dissolve
    /// an open dialog. A change in the slot replaces the carry (newest wins) unless
    /// it is the same window, which keeps the carried track. Without a change, a
    /// meeting start for the carried window with no decision for it moves that
    /// window into a timed-out beat stamped at serverNow; anything else clears the
    /// carry. SERVER-clock: compared only against times the relay stamped.
    public static RosterTrack Track(RosterTrack track, RosterMeta meta, double serverNow)
    {
        if (meta.Change is { } next)
        {
            // The same window keeps the whole carried track as it is, so a re-delivery never
            // resets it.
            return track.LastChange is { } last && Key(last) == Key(next)
                ? track
                : track with { LastChange = next };
        }
        if (track.LastChange is not { } last2) return track;
        // A timeout needs a meeting start at the carried window's first change and no decision for
        // that window; the new track drops the carried change.
        return meta.Decision?.FirstChangeAt != last2.FirstChangeAt && meta.MeetingStartedAt == last2.FirstChangeAt
            ? new RosterTrack(TimedOut: new RosterTrack.TimedOutWindow(last2.FirstChangeAt, last2.Joined, last2.Left, serverNow))
            : track with { LastChange = null };
    }

    /// The roster change's single projection, shared by the cell and the FLOATING
    /// HISTORY surface so both always render the same state: a change without a
    /// decision is open; a decision is done for 3s at its own `at`; otherwise a
    /// window that timed out without a decision decays to resolved-as-new the
    /// same way. SERVER-clock throughout (at, decision.at and meetingStartedAt
    /// are relay-stamped).
    public static RosterEvent? Event(RosterMeta meta, RosterTrack track, string myIdentity, double serverNow)
    {
        // A decision for this same window overrides the change, so it falls through to Done.
        if (meta.Change is { } change && meta.Decision?.FirstChangeAt != change.FirstChangeAt)
            return new RosterEvent(change.FirstChangeAt, change.Joined, change.Left, new RosterEvent.RosterState.Open(
                change.EndsAt,
                change.ContinueBy.Contains(myIdentity),
                change.Joined.Any(person => person.Identity == myIdentity)));
        if (meta.Decision is { } decision && serverNow < decision.At + ConfirmMs)
            return new RosterEvent(decision.FirstChangeAt, decision.Joined, decision.Left, new RosterEvent.RosterState.Done(
                decision.Outcome,
                decision.ByName.Length == 0 ? null : decision.ByName,
                decision.At + ConfirmMs));
        // With no decision, a timed-out window shows as New for the same 3s.
        if (track.TimedOut is { } timedOut && serverNow < timedOut.At + ConfirmMs)
            return new RosterEvent(timedOut.FirstChangeAt, timedOut.Joined, timedOut.Left, new RosterEvent.RosterState.Done(
                RosterOutcome.New, null,
                timedOut.At + ConfirmMs));
        // Nothing to render once every confirmation has lapsed.
        return null;
    }
}
