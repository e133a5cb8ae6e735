using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>What the vibing circle needs to draw: who is here and the user's own un-debounced votes.</summary>
internal sealed record IslandViewer(
    string MyIdentity,
    IReadOnlyList<PollTally.Participant> Participants,
    IReadOnlyDictionary<string, int> MyPollVotes,
    double ClockOffsetMs = 0,
    bool IsVoting = false,
    IReadOnlyList<AvatarStackPerson>? People = null)
{
    /// <summary>The face for a person, with a fallback for someone the snapshot has dropped.</summary>
    public AvatarStackPerson Face(RosterPerson person)
        => People?.FirstOrDefault(face => face.Id == person.Identity)
            ?? new AvatarStackPerson(person.Identity, person.Name, null,
                BubbleGradient.Fallback(person.Identity));

    /// <summary>
    /// Compares everything the draw reads. <c>MyPollVotes</c> is compared by content, never by
    /// reference, so a freshly built dictionary with the same votes is equal.
    /// </summary>
    public bool Equals(IslandViewer? other)
        => other is not null
            && MyIdentity == other.MyIdentity
            && ClockOffsetMs == other.ClockOffsetMs
            && IsVoting == other.IsVoting
            && Participants.SequenceEqual(other.Participants)
            && (People ?? []).SequenceEqual(other.People ?? [])
            && MyPollVotes.Count == other.MyPollVotes.Count
            && MyPollVotes.All(pair => other.MyPollVotes.TryGetValue(pair.Key, out var v) && v == pair.Value);

    /// <summary>
    /// Hashes only the collection counts, never their contents, so viewers that Equals calls equal
    /// always hash alike. For example, two separately built vote dictionaries holding the same two
    /// votes both contribute a count of 2.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(MyIdentity, ClockOffsetMs, IsVoting, Participants.Count, MyPollVotes.Count);
}

/// <summary>The writes back to the session from the vibing circle.</summary>
internal sealed class IslandActions
{
    /// <summary>
    /// These actions have no default, so each stays null unless the creator sets it.
    /// </summary>
    public Func<string, int, Task<bool>> Vote { get; init; }

    public Action<string> EndPoll { get; init; }

    public Action<string, TimerControl> TimerControl { get; init; }

    public Action<string> Dismiss { get; init; }

    public Func<RosterChangePress, Task> RosterPress { get; init; }

    public Action<double> RosterAskContinue { get; init; }

    /// <summary>
    /// Defaults to a no-op, so it can be invoked even when the creator never sets it.
    /// </summary>
    public Action MuteVibing { get; init; } = () => { };

    public Action UnmuteVibing { get; init; } = () => { };
}
