using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

// One participant named in a roster change.
public sealed record RosterPerson(string Identity, string Name);

/// <summary>
/// A roster change prompt that the room has not decided yet. RosterDecisionMeta is the decided
/// form.
/// </summary>
public sealed record RosterChangeMeta(
    double FirstChangeAt,
    double EndsAt,
    ValueList<RosterPerson> Joined,
    ValueList<RosterPerson> Left,
    ValueList<string> ContinueBy);

// What a roster change prompt becomes once the room has decided.
public sealed record RosterDecisionMeta(
    double FirstChangeAt,
    RosterOutcome Outcome,
    string ByName,
    ValueList<RosterPerson> Joined,
    ValueList<RosterPerson> Left,
    double At);
