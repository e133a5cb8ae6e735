/*
 * Models a roster change during a recording: a timestamp, who joined, who left, and whether the
 * decision is still open or done. RosterText turns one such event and a Localization into every
 * string the change needs, all computed once in its constructor. When few people changed it uses
 * their names, and otherwise it uses counts. Confirmation is filled only when the state is Done.
 * The event's keys tell changes apart: OpenKey comes from RosterChange.Key over the timing and
 * both lists, and CueKey builds on either OpenKey or the outcome.
 */
using System.Globalization;
using System.Linq;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public sealed record RosterEvent(
    double At,
    ValueList<RosterPerson> Joined,
    ValueList<RosterPerson> Left,
    RosterEvent.RosterState State)
{
    public abstract record RosterState
    {
        /// <summary>
        /// The private constructor means only the nested Open and Done records can derive from
        /// RosterState, so the switches below need only those two cases; the default arm covers a
        /// null State.
        /// </summary>
        private RosterState()
        {
        }

        public sealed record Open(double EndsAt, bool CanContinue, bool Newcomer) : RosterState;

        public sealed record Done(RosterOutcome Outcome, string? ByName, double Until) : RosterState;
    }

    public string Id => "roster";

    public bool IsOpen => State is RosterState.Open;

    /// <summary>
    /// IsNewcomer and CanContinue are both false whenever the state is Done.
    /// </summary>
    public bool IsNewcomer => State is RosterState.Open o && o.Newcomer;

    public bool CanContinue => State is RosterState.Open o && o.CanContinue;

    public string? OpenKey => State is RosterState.Open o
        ? RosterChange.Key(At, o.EndsAt, Joined, Left)
        : null;

    /// <summary>
    /// Open cues reuse OpenKey, so the cue changes whenever the timing or either list changes. Done
    /// cues truncate At toward zero, so At 12.9 gives "done:12:" followed by the outcome's raw wire
    /// value. The invariant culture keeps the number format fixed.
    /// </summary>
    public string CueKey => State switch
    {
        RosterState.Open => $"open:{OpenKey}",
        RosterState.Done d => string.Create(CultureInfo.InvariantCulture, $"done:{(long)At}:{WireEnum.RawValue(d.Outcome)}"),
        _ => "",
    };
}

/// <summary>All the words one roster change needs.</summary>
public sealed class RosterText
{
    public sealed record Group
    {
        public enum GroupKey { Joined, Left }

        public GroupKey Key { get; init; }
        public string Text { get; init; }
        public IReadOnlyList<RosterPerson> People { get; init; }

        public Group(GroupKey Key, string Text, IReadOnlyList<RosterPerson> People)
        {
            this.Key = Key;
            this.Text = Text;
            this.People = People;
        }

        public string Id => Key == GroupKey.Joined ? "joined" : "left";
    }

    private readonly Localization _l;

    public bool Names { get; }

    public string Title { get; }

    public IReadOnlyList<Group> Groups { get; }

    public string FullNames { get; }

    public string Explanation { get; }

    public string Started { get; }

    public string Confirm { get; }

    public string Confirmation { get; }

    /// <summary>
    /// A newcomer gets only the start notice plus the in-progress line, with no title or
    /// explanation. Otherwise one trailing period is stripped from each part before joining with ".
    /// ", and a single period is added at the end. For example, "Ana joined." and "Recording
    /// started." become "Ana joined. Recording started."
    /// </summary>
    public string OpenAnnouncement(bool newcomer, bool canContinue)
    {
        if (newcomer)
        {
            return $"{Started}. {_l["room.recording.roster.joinedInProgress"]}";
        }

        var parts = new List<string> { Title, Started };
        if (canContinue)
        {
            parts.Add(Explanation);
        }

        return string.Join(". ", parts.Select(part => part.EndsWith('.') ? part[..^1] : part)) + ".";
    }

    public RosterText(RosterEvent roomEvent, Localization l)
    {
        _l = l;

        var joined = roomEvent.Joined;
        var left = roomEvent.Left;
        // Names are used only when at most three people changed in total; 2 joined plus 2 left
        // makes 4, so Title falls back to the group counts.
        var named = joined.Count + left.Count <= 3;
        Names = named;

        var groups = new List<Group>();
        if (joined.Count > 0)
        {
            groups.Add(new Group(Group.GroupKey.Joined, l.FormatCount("room.recording.roster.joinedCount", joined.Count), joined));
        }

        if (left.Count > 0)
        {
            groups.Add(new Group(Group.GroupKey.Left, l.FormatCount("room.recording.roster.leftCount", left.Count), left));
        }

        Groups = groups;

        // An empty list gives "", and one person gives just the name. For A, B, C, the head is "A,
        // B" and the "and" template joins it with "C".
        static string PeopleText(IReadOnlyList<RosterPerson> people, Localization l)
        {
            if (people.Count <= 1)
            {
                return people.Count == 1 ? people[0].Name : "";
            }

            var head = string.Join(", ", people.Take(people.Count - 1).Select(person => person.Name));
            return l.Format("room.recording.roster.and", head, people[^1].Name);
        }

        static string SayPeople(IReadOnlyList<RosterPerson> people, Localization l)
        {
            // Above ten people, the avatar-stack rule shortens the list with a localized "more"
            // count; up to ten, every name is listed.
            return people.Count > 10
                ? AvatarStackRules.JoinNames(people.Select(person => person.Name).ToList(), count => l.FormatCount("room.recording.island.more", count))
                : PeopleText(people, l);
        }

        static string CountedPeople(IReadOnlyList<RosterPerson> people, Localization l)
        {
            // Above three people only a count is shown; otherwise the names are shown as in
            // PeopleText.
            return people.Count > 3
                ? l.FormatCount("room.recording.roster.people", people.Count)
                : PeopleText(people, l);
        }

        if (!named)
        {
            Title = string.Join(", ", groups.Select(group => group.Text));
        }
        else
        {
            var clauses = new List<string>();
            if (joined.Count > 0)
            {
                clauses.Add(l.FormatCount("room.recording.roster.joined", joined.Count, PeopleText(joined, l)));
            }

            if (left.Count > 0)
            {
                clauses.Add(l.FormatCount("room.recording.roster.left", left.Count, PeopleText(left, l)));
            }

            // With both clauses present, the joinedAndLeft template combines them; otherwise the
            // single clause is used, or "" when both lists are empty.
            Title = clauses.Count == 2
                ? l.Format("room.recording.roster.joinedAndLeft", clauses[0], clauses[1])
                : clauses.FirstOrDefault() ?? "";
        }

        var fullClauses = new List<string>();
        if (joined.Count > 0)
        {
            fullClauses.Add(l.FormatCount("room.recording.roster.joined", joined.Count, SayPeople(joined, l)));
        }

        if (left.Count > 0)
        {
            fullClauses.Add(l.FormatCount("room.recording.roster.left", left.Count, SayPeople(left, l)));
        }

        // Each clause becomes its own sentence, ending in a period and separated by a space.
        FullNames = string.Join(" ", fullClauses.Select(part => part + "."));

        Explanation = l["room.recording.roster.explain"];
        Started = l["room.recording.roster.started"];

        var seeBefore = joined.Count > 0
            ? l.FormatCount("room.recording.roster.seeBefore", joined.Count, CountedPeople(joined, l))
            : null;

        var seeAfter = left.Count > 0
            ? l.FormatCount("room.recording.roster.seeAfter", left.Count, CountedPeople(left, l))
            : null;

        // When only one side has people, confirmOne gets that side's text; with both lists empty,
        // it gets "".
        Confirm = seeBefore is not null && seeAfter is not null
            ? l.Format("room.recording.roster.confirmBoth", seeBefore, seeAfter)
            : l.Format("room.recording.roster.confirmOne", seeBefore ?? seeAfter ?? "");

        // Every other property is already set, so returning early leaves only Confirmation empty
        // while the change is still open.
        if (roomEvent.State is not RosterEvent.RosterState.Done done)
        {
            Confirmation = "";
            return;
        }

        string decided;
        // A New outcome uses one fixed sentence. Any other outcome describes what each side keeps,
        // named or counted by the same three-person threshold as Title.
        if (done.Outcome == RosterOutcome.New)
        {
            decided = l["room.recording.roster.newStarted"];
        }
        else
        {
            var clauses = new List<string>();
            if (joined.Count > 0)
            {
                clauses.Add(named
                    ? l.FormatCount("room.recording.roster.seeWhole", joined.Count, PeopleText(joined, l))
                    : l.FormatCount("room.recording.roster.seeWholeCount", joined.Count));
            }

            if (left.Count > 0)
            {
                clauses.Add(named
                    ? l.FormatCount("room.recording.roster.keepRest", left.Count, PeopleText(left, l))
                    : l.FormatCount("room.recording.roster.keepRestCount", left.Count));
            }

            decided = clauses.Count == 2
                ? l.Format("room.recording.roster.twoSentences", clauses[0], clauses[1])
                : clauses.FirstOrDefault() ?? "";
        }

        // When ByName is not null, the "by" template adds that name after the decision text.
        Confirmation = done.ByName is { } name ? l.Format("room.recording.roster.by", decided, name) : decided;
    }
}
