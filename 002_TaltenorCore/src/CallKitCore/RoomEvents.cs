/*
 * Reads timer and poll room events out of a reservation's metadata JSON string without ever
 * throwing for bad input. Parse(string) parses the text with bounded depth, converts it to
 * LenientJSON and passes the "events" value to Parse(LenientJSON). That overload checks the
 * version and walks the items. Each item goes through ParseItem, which requires an id, a timestamp
 * and an author, then dispatches on "kind" to ParseTimer or ParsePoll. Any failed check yields
 * null, and that item is dropped. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Event envelope stored in the reservation's metadata:
/// { "v": 1, "events": { "v": 1, "items": [...] } }. Event JSON lives nested
/// under "events"; this class only reads it.
/// </summary>
public static class RoomEventsMeta
{
    public const double Version = 1;

    // Bounded document depth guards against pathological nesting in untrusted
    // metadata (CWE-674: uncontrolled recursion).
    private static readonly JsonDocumentOptions Strict = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 512
    };

    /// Lenient read of a reservation's metadata. Drops malformed items rather
    /// than failing the whole list, so one bad event never hides the rest.
    public static ValueList<RoomEvent> Parse(string? metadata)
    {
        if (string.IsNullOrEmpty(metadata))
        {
            return ValueList<RoomEvent>.Empty;
        }

        LenientJSON root;
        try
        {
            // The LenientJSON conversion runs inside the using scope, while the JsonDocument is
            // still undisposed.
            using var document = JsonDocument.Parse(metadata, Strict);

            root = LenientJSON.From(document.RootElement);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException)
        {
            return ValueList<RoomEvent>.Empty;
        }

        // A root that is not an object, or has no "events" key, yields an empty list.
        if (root is LenientJSON.Object obj && obj["events"] is { } events)
        {
            return Parse(events);
        }

        return ValueList<RoomEvent>.Empty;
    }

    /// Reads only the inner `events` value; the outer envelope is not checked here.
    public static ValueList<RoomEvent> Parse(LenientJSON events)
    {
        // The inner "v" must be numerically 1 and "items" must be an array; otherwise nothing is
        // returned.
        if (events is not LenientJSON.Object obj
            || obj["v"] is not { NumberValue: 1 }
            || obj["items"] is not LenientJSON.Array items)
        {
            return ValueList<RoomEvent>.Empty;
        }

        // Defend against a duplicate id in untrusted metadata: only the first
        // item with a given id is kept.
        var parsed = new List<RoomEvent>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in items.Items)
        {
            // The id is recorded only after the item parses successfully. A malformed item with id
            // "a" therefore does not block a later valid item with id "a".
            if (ParseItem(raw) is { } item && seen.Add(item.Id))
            {
                parsed.Add(item);
            }
        }
        return parsed.ToValueList();
    }

    private static RoomEvent? ParseItem(LenientJSON raw)
    {
        // An item needs a non-empty string id, a numeric "at" and a valid "by" author; failing any
        // one of these drops the item.
        if (raw is not LenientJSON.Object obj
            || obj["id"]?.StringValue is not { Length: > 0 } id
            || obj["at"]?.NumberValue is not { } at
            || obj["by"] is not { } author0
            || ParseAuthor(author0) is not { } author)
        {
            return null;
        }

        // A missing or unrecognised kind, or a kind-specific parse failure, drops the item.
        return obj["kind"]?.StringValue switch
        {
            "timer" => ParseTimer(obj, id, author, at) is { } timer ? new RoomEvent.Timer(timer) : null,
            "poll" => ParsePoll(obj, id, author, at) is { } poll ? new RoomEvent.Poll(poll) : null,
            _ => null
        };
    }

    private static TimerEvent? ParseTimer(LenientJSON.Object raw, string id, EventAuthor by, double at)
    {
        // The duration must be strictly positive for either timer state.
        if (raw["durationMs"]?.NumberValue is not { } durationMs || durationMs <= 0)
        {
            return null;
        }

        // A running timer needs "endsAt"; a paused one needs a non-negative "remainingMs". Any
        // other state string rejects the timer.
        return raw["state"]?.StringValue switch
        {
            "running" => raw["endsAt"]?.NumberValue is { } endsAt
                ? new TimerEvent(id, by, at, durationMs, new TimerEvent.TimerState.Running(endsAt))
                : null,
            "paused" => raw["remainingMs"]?.NumberValue is { } remainingMs and >= 0
                ? new TimerEvent(id, by, at, durationMs, new TimerEvent.TimerState.Paused(remainingMs))
                : null,
            _ => null
        };
    }

    private static PollEvent? ParsePoll(LenientJSON.Object raw, string id, EventAuthor by, double at)
    {
        string? question;
        // A question that is absent or JSON null becomes null, and so does an empty string. Any
        // other non-string type rejects the whole poll.
        switch (raw["question"])
        {
            case null or LenientJSON.Null:
                question = null;
                break;
            case LenientJSON.String s:
                question = s.Value.Length == 0 ? null : s.Value;
                break;
            default:
                return null;
        }

        if (raw["answers"] is not LenientJSON.Array answerArray ||
            answerArray.Items.Count is < 2 or > 8)
        {
            return null;
        }

        // OfType drops non-string answers, so a count mismatch below reveals them. For example,
        // ["a", 3] gives 1 string for 2 items, and the poll is rejected.
        var answers = answerArray.Items.Select(item => item.StringValue).OfType<string>().ToList();
        if (answers.Count != answerArray.Items.Count)
        {
            return null;
        }

        // Counts must pair one-to-one with answers.
        if (raw["counts"] is not LenientJSON.Array countArray || countArray.Items.Count != answers.Count)
        {
            return null;
        }

        var counts = new List<int>();
        foreach (var item in countArray.Items)
        {
            // Each count must be a non-negative whole number within int range; 2.5 or 3e10 rejects
            // the poll.
            if (item.NumberValue is not { } number || number < 0 || ExactInt(number) is not { } count)
            {
                return null;
            }
            counts.Add(count);
        }

        // voterCount follows the same rules but is not compared with the sum of the counts.
        if (raw["voterCount"]?.NumberValue is not { } voterNumber || voterNumber < 0
            || ExactInt(voterNumber) is not { } voterCount)
        {
            return null;
        }

        // "open" uses the shared Open.Value instance; "closed" also requires a numeric "closedAt".
        PollEvent.PollState? state = raw["state"]?.StringValue switch
        {
            "open" => PollEvent.PollState.Open.Value,
            "closed" => raw["closedAt"]?.NumberValue is { } closedAt
                ? new PollEvent.PollState.Closed(closedAt)
                : null,
            _ => null
        };
        if (state is null)
        {
            return null;
        }

        return new PollEvent(id, by, at, question, answers.ToValueList(), counts.ToValueList(), voterCount, state);
    }

    // Whole numbers within int range only; anything else is rejected.
    private static int? ExactInt(double number)
    {
        // 4.0 maps to 4, while 4.5 and 2147483648 map to null.
        return double.IsInteger(number) && number >= int.MinValue && number <= int.MaxValue
            ? (int)number
            : null;
    }

    private static EventAuthor? ParseAuthor(LenientJSON raw)
    {
        // The author name may be empty, but the id must not be.
        return raw is LenientJSON.Object obj
               && obj["id"]?.StringValue is { Length: > 0 } id
               && obj["name"]?.StringValue is { } name
            ? new EventAuthor(id, name)
            : null;
    }
}
