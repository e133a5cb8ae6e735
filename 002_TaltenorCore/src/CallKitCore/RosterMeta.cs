using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The parsed `roster` event metadata: an in-progress window and/or the last
/// decision. A change with a decision for the same window is done; a change
/// alone is open; nothing else is nothing. metadata is arbitrary and untrusted:
/// unknown keys are ignored and an impossible record degrades to None.
/// </summary>
public sealed record RosterMeta(RosterChangeMeta? Change = null, RosterDecisionMeta? Decision = null, double? MeetingStartedAt = null)
{
    public static readonly RosterMeta None = new(null, null, null);

    /// <summary>
    /// Rejects trailing commas and comments instead of skipping them.
    /// </summary>
    private static readonly JsonDocumentOptions Strict = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 512,
    };

    /// Strict, like sendability: the wire is the relay typing its own events. Any
    /// wrong shape is None, never a throw - an unknown event must degrade quietly.
    public static RosterMeta Parse(string? metadata)
    {
        // Null and empty text return None without parsing.
        if (string.IsNullOrEmpty(metadata)) return None;
        LenientJSON? root;
        try
        {
            using var d = JsonDocument.Parse(metadata, Strict);
            root = LenientJSON.From(d.RootElement);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { return None; }
        // Arrays, strings and numbers at the root are None.
        if (root is not LenientJSON.Object) return None;
        var rawChange = root["rosterChange"];
        // Each part parses on its own, so a malformed change still leaves the decision and the
        // meeting start.
        var change = rawChange is { } c ? ParseChange(c) : null;
        var rawDecision = root["rosterDecision"];
        var decision = rawDecision is { } dc ? ParseDecision(dc) : null;
        var rawMeeting = root["meetingStartedAt"];
        var meeting = rawMeeting is { } m ? ParseTime(m) : null;
        return new RosterMeta(change, decision, meeting);
    }

    private static RosterChangeMeta? ParseChange(LenientJSON raw)
    {
        if (raw is not LenientJSON.Object) return null;
        var firstNullable = raw["firstChangeAt"] is { } f ? (double?)ParseTime(f) : null;
        if (firstNullable is not { } first) return null;
        var endsNullable = raw["endsAt"] is { } e ? (double?)ParseTime(e) : null;
        if (endsNullable is not { } ends) return null;
        var joined = raw["joined"] is { } j ? ParsePeople(j) : null;
        var left = raw["left"] is { } l ? ParsePeople(l) : null;
        // A change needs at least one joined or left person; an empty window is dropped.
        if (joined is null || left is null || joined.Count + left.Count == 0) return null;
        // A missing or non-array continueBy becomes empty, and non-string entries are dropped, so
        // nobody can continue.
        var continueBy = raw["continueBy"] is LenientJSON.Array a
            ? a.Items.Select(item => item.StringValue).OfType<string>().ToValueList()
            : (ValueList<string>?)null;
        return new RosterChangeMeta(first, ends, joined, left, continueBy ?? ValueList<string>.Empty);
    }

    private static RosterDecisionMeta? ParseDecision(LenientJSON raw)
    {
        if (raw is not LenientJSON.Object) return null;
        var firstNullable = raw["firstChangeAt"] is { } f ? (double?)ParseTime(f) : null;
        if (firstNullable is not { } first) return null;
        var atNullable = raw["at"] is { } at ? (double?)ParseTime(at) : null;
        if (atNullable is not { } acted) return null;
        var joined = raw["joined"] is { } j ? ParsePeople(j) : null;
        var left = raw["left"] is { } l ? ParsePeople(l) : null;
        // Unlike a change, a decision may have both lists empty.
        if (joined is null || left is null) return null;
        var outcomeValue = WireEnum.FromRawValue<RosterOutcome>(raw["outcome"]?.StringValue);
        // An unknown or missing outcome drops the whole decision.
        if (outcomeValue is not { } outcome) return null;
        var byName = (raw["byName"]?.StringValue ?? "").Trim();
        return new RosterDecisionMeta(first, outcome, byName, joined, left, acted);
    }

    private static ValueList<RosterPerson>? ParsePeople(LenientJSON raw)
    {
        if (raw is not LenientJSON.Array array) return null;
        var people = new List<RosterPerson>();
        foreach (var item in array.Items)
        {
            // A bad entry is skipped instead of failing the whole list.
            if (item is not LenientJSON.Object) continue;
            if (item["identity"]?.StringValue is not { } identity) continue;
            var n = (item["name"]?.StringValue ?? "").Trim();
            // A blank or missing name falls back to the identity, so a name is never empty.
            people.Add(new RosterPerson(identity, n.Length == 0 ? identity : n));
        }
        return people.ToValueList();
    }

    /// The relay encodes a Date as ISO-8601 with fractional seconds; unknown or
    /// non-string is nil. Rounded to integer ms so a value is EXACTLY the relay's
    /// Date.getTime() (the ticks/10000 quotient carries sub-ms float noise), and
    /// windows are keyed by it. AwayFromZero like JS Math.round.
    public static double? ParseTime(LenientJSON raw)
    {
        if (raw.StringValue is not { } s || IsoDate.Parse(s) is not { } d) return null;
        // 15000 ticks is 1.5 ms and rounds to 2, matching JS rounding on the relay's side.
        return Math.Round((d - DateTimeOffset.UnixEpoch).Ticks / (double)TimeSpan.TicksPerMillisecond, MidpointRounding.AwayFromZero);
    }
}

/// <summary>
/// The carried identity: an in-progress window with no decision follow-up. The
/// others' open dialogs are not modal, so a dialog can open after the window
/// resolved; this keeps it rendering resolved while a confirmation is still due.
/// </summary>
public sealed record RosterTrack(RosterChangeMeta? LastChange = null, RosterTrack.TimedOutWindow? TimedOut = null)
{
    /// <summary>
    /// Carries neither a change nor a timeout.
    /// </summary>
    public static readonly RosterTrack Initial = new();

    public sealed record TimedOutWindow(double FirstChangeAt, ValueList<RosterPerson> Joined, ValueList<RosterPerson> Left, double At);
}
