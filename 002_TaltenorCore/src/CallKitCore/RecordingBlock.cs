using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Why a room may not be recorded, as the shell explains it to its own member.
/// </summary>
public sealed record RecordingBlock
{
    public enum BlockReason { Spent, NotOnPlan }

    /// <summary>
    /// NotOnPlan comes from "planRequired" or RequiresPlan; Spent comes only from
    /// "recordingAllowanceSpent".
    /// </summary>
    public required BlockReason Reason { get; init; }

    /// <summary>The plan to take, for the offer beside the refusal;  e.g. "pro".</summary>
    public required string RequiredPlan { get; init; }

    /// <summary>When the allowance opens again.</summary>
    public DateTimeOffset? ComesBack { get; init; }

    /// <summary>From <see cref="APIError.RecordingLimit"/>; null if not recognized.</summary>
    public static RecordingBlock? From(APIError error) => error.RefusalCode switch
    {
        "planRequired" => new RecordingBlock
        {
            Reason = BlockReason.NotOnPlan,
            RequiredPlan = error.RecordingLimit?.RequiredPlan ?? "pro",
            ComesBack = error.RecordingLimit?.WindowEnd
        },
        "recordingAllowanceSpent" => new RecordingBlock
        {
            Reason = BlockReason.Spent,
            RequiredPlan = error.RecordingLimit?.RequiredPlan ?? "pro",
            ComesBack = error.RecordingLimit?.WindowEnd
        },
        _ => null
    };

    /// <summary>
    /// From the plan gate, which names the plan but no date; there is no
    /// allowance to wait for.
    /// </summary>
    public static RecordingBlock RequiresPlan(string requiresPlan) => new()
    {
        Reason = BlockReason.NotOnPlan,
        RequiredPlan = requiresPlan,
        ComesBack = null
    };

    /// <summary>
    /// The plan's display name: the wire's lowercase key, capitalized.
    /// </summary>
    public static string PlanName(string raw)
    {
        // An empty key comes back empty and never reaches the text-element lookup.
        if (raw.Length == 0) return raw;

        // Takes the first text element, not the first char, so a surrogate pair or combining mark
        // stays whole; "pro" becomes "Pro".
        var firstLength = System.Globalization.StringInfo.GetNextTextElementLength(raw);
        // Invariant casing keeps the name the same whatever the device's culture.
        return raw[..firstLength].ToUpperInvariant() + raw[firstLength..];
    }
}
