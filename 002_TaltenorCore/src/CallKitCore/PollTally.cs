namespace Taltenor.Core.CallKitCore;

using Taltenor.Core.APIClient;

/// <summary>
/// The presentable tally of one poll: the yes/no(/maybe) split, the winning option, and how much of
/// the room has voted. A pure value type — the LiveKit participants are passed in, so this stays
/// testable without a live room.
/// </summary>
public sealed record PollTally
{
    /// <inheritdoc cref="VotesCast"/>
    /// <inheritdoc cref="Shares"/>
    /// <inheritdoc cref="Voted"/>
    /// <inheritdoc cref="Total"/>
    /// <inheritdoc cref="Progress"/>
    /// <inheritdoc cref="Outcome"/>
    /// <inheritdoc cref="DidVote"/>
    public PollTally(IReadOnlyList<int> counts, int voterCount, IEnumerable<Participant> participants, int? myVote)
    {
        var cast = counts.Sum();
        VotesCast = cast;
        // With no ballots cast every share is 0 rather than NaN from dividing by zero. For
        // example, counts [3, 1] give shares [0.75, 0.25].
        Shares = counts.Select(count => cast > 0 ? (double)count / cast : 0.0).ToValueList();

        // An ordinal set counts an identity seen twice in the participant list only once.
        var eligible = new HashSet<string>(StringComparer.Ordinal);
        foreach (var participant in participants)
        {
            if (IsEligibleVoter(participant)) eligible.Add(participant.Identity);
        }

        Voted = voterCount;
        // Taking the larger of the two keeps Progress at or below 1 when voters have since left
        // the room. For example, 3 eligible present and 5 voted gives Total 5 and Progress 1.0.
        Total = Math.Max(eligible.Count, voterCount);
        Progress = Total == 0 ? 0.0 : (double)voterCount / Total;
        // This depends only on the local vote, never on the counts.
        DidVote = myVote is not null;

        // Max throws on an empty list, so no options is treated as a top count of 0.
        var most = counts.Count == 0 ? 0 : counts.Max();
        if (most <= 0)
        {
            Outcome = PollOutcome.None.Value;
        }
        else
        {
            // Every index holding the top count is collected. For example, [2, 2, 1] gives a Tie
            // on indices [0, 1] with count 2, and [3, 1] gives a Winner at index 0.
            var leaders = Enumerable.Range(0, counts.Count).Where(index => counts[index] == most).ToValueList();
            Outcome = leaders.Count == 1 ? (PollOutcome)new PollOutcome.Winner(leaders[0], most) : new PollOutcome.Tie(leaders, most);
        }
    }

    public PollTally(PollEvent poll, IEnumerable<Participant> participants, int? myVote)
        : this(poll.Counts, poll.VoterCount, participants, myVote)
    {
    }

    /// <summary>
    /// A visible participant whose identity belongs to the LiveKit room — the only identities an
    /// authenticated voter can be. Egress / recorder bots (`EG_`/`RB_`) join the room too but can
    /// never cast a ballot, so counting them would keep the "everyone has voted" denominator
    /// unreachable and leave the chip on "Voting" forever.
    /// </summary>
    public static bool IsEligibleVoter(Participant participant) =>
        !participant.IsHidden && LiveKitIdentity.IsVisibleParticipant(participant.Identity);

    /// <summary>
    /// One participant as the tally needs to see it: whether they are hidden (spectating) and their
    /// LiveKit identity. The identity is what lets the denominator exclude the egress / recorder
    /// bots, which join the room as participants but can never cast a ballot.
    /// </summary>
    public sealed record Participant(string Identity, bool IsHidden = false);

    /// <summary>Total ballots cast, across every option.</summary>
    public int VotesCast { get; }

    /// <summary>Each option's share of the ballots cast, 0–1, index-aligned with the options.</summary>
    public ValueList<double> Shares { get; }

    /// <summary>Visible participants who have voted.</summary>
    public int Voted { get; }

    /// <summary>Visible participants in the room right now.</summary>
    public int Total { get; }

    /// <summary>How much of the <em>visible</em> room has voted, 0–1.</summary>
    public double Progress { get; }

    /// <summary>The single winning option, the options tied on top, or <see cref="PollOutcome.None"/> when nothing has been cast.</summary>
    public PollOutcome Outcome { get; }

    public abstract record PollOutcome
    {
        /// <summary>
        /// A private constructor limits the outcomes to the nested cases below.
        /// </summary>
        private PollOutcome()
        {
        }

        /// <summary>Nothing has been cast yet.</summary>
        public sealed record None : PollOutcome
        {
            public static readonly None Value = new();
        }

        public sealed record Winner(int Index, int Count) : PollOutcome;

        public sealed record Tie(ValueList<int> Indices, int Count) : PollOutcome;
    }

    /// <summary>Whether THIS device has voted — only meaningful once the local vote has resolved.</summary>
    public bool DidVote { get; }
}
