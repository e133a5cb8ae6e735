using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>
/// Shared poll helpers: the poll icon, the closed check, the viewer's tally, and the words the
/// poll layers show, written through <see cref="IslandLayerEnvironment.Localization"/>.
/// </summary>
internal static class IslandPoll
{
    /// <param name="progress"><see langword="null"/> for an icon without progress.</param>
    public static IslandIcon Icon(double? progress, double size = 24, double glyphSize = 13) =>
        new(TaltenorIcon.Poll, size, glyphSize, null, progress, EventRingView.RingMotion.Poll, false, false, false);

    public static bool IsClosed(PollEvent poll) => poll.State is PollEvent.PollState.Closed;

    /// <param name="viewer">The participants and the viewer's own votes.</param>
    public static PollTally Tally(PollEvent poll, IslandViewer viewer) => new(poll,
        viewer.Participants, viewer.MyPollVotes.TryGetValue(poll.Id, out int v) ? v : null);

    /// <summary>The primary line and the explanation under it: the question, the viewer's vote, or the result.</summary>
    public static (string Primary, string? Explain) Words(PollEvent poll, PollTally tally, Localization l)
    {
        // A poll without a question shows who asked it instead.
        string question = poll.Question ?? l.Format("room.poll.by", poll.By.Name);

        if (IsClosed(poll))
        {
            switch (tally.Outcome)
            {
                case PollTally.PollOutcome.Winner w:
                    // A winner index outside the answers shows an empty answer rather than
                    // throwing.
                    string answer = w.Index >= 0 && w.Index < poll.Answers.Count ? poll.Answers[w.Index] : "";
                    return (l.Format("room.poll.won", answer), l.FormatCount("room.poll.votes", w.Count));
                case PollTally.PollOutcome.Tie t:
                    return (l["room.poll.tie"], l.FormatCount("room.poll.votesEach", t.Count));
                default:
                    // A closed poll with neither a winner nor a tie shows the question with a zero
                    // vote count.
                    return (question, l.FormatCount("room.poll.votes", 0));
            }
        }

        // While open, a vote replaces the question and has no explanation line.
        if (tally.DidVote)
        {
            return (l["room.poll.youVoted"], null);
        }

        return (question, null);
    }
}

/// <summary>
/// The small layer's poll: a 24 pt icon with the voting progress while open and not answered,
/// then <c>TaltenorIcon.Check</c> once voted, and the plain poll icon once closed; beside it one
/// line with the question (or who asked), the viewer's vote, or the result. A press anywhere on
/// it opens the island.
/// </summary>
internal sealed class IslandPollSmall : Grid, IIslandContent
{
    private readonly IslandLayerEnvironment _environment;
    private readonly IslandIcon _icon;
    // Fixed once built: only an open, unanswered poll shows progress.
    private readonly bool _hasRing;
    private readonly (bool Closed, bool Answered, string Primary, string? Explain) _shows;
    private int _voters;

    public IslandPollSmall(PollEvent poll, PollTally tally, IslandLayerEnvironment environment, Action onOpen)
    {
        _environment = environment;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        Localization l = environment.Localization;
        bool closed = IslandPoll.IsClosed(poll);
        // Fixed here because TryUpdate rejects any change to closed or answered, so a ring never
        // has to appear or disappear in place.
        _hasRing = !closed && !tally.DidVote;
        _icon = closed ? IslandPoll.Icon(null)
            : tally.DidVote ? new IslandIcon(TaltenorIcon.Check, 24, 13, null, null, EventRingView.RingMotion.Poll, false, false, false)
            : IslandPoll.Icon(tally.Progress);

        (string primary, string? explain) = IslandPoll.Words(poll, tally, l);
        // TryUpdate compares against this snapshot, since the labels built below are never
        // rewritten in place.
        _shows = (closed, tally.DidVote, primary, explain);
        // Baseline for the bump; it only moves forward through TryUpdate.
        _voters = poll.VoterCount;
        StackPanel words = IslandStyle.Row(8, new IslandLabel(primary, environment, 240, true));
        if (explain is not null)
        {
            words.Children.Add(IslandStyle.Silent(IslandStyle.Text(explain, 13, IslandStyle.InkSubtle)));
        }

        StackPanel row = IslandStyle.Row(8, _icon, IslandWords.Wrap(environment, words));
        // Automation reads both lines as one description, for example "question, 3 votes".
        string? description = explain is null ? primary : $"{primary}, {explain}";
        base.Children.Add(new IslandButton(poll.Id, IslandModel.Layer.Small, environment, IslandContent.SmallFrame(row, 6, 12), onOpen,
            true, 12, null, description, null));
    }

    /// <summary>Takes this poll's next tally in place while the words stay the same; otherwise asks for a rebuild.</summary>
    public bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer)
    {
        // Any other kind of event needs a rebuild.
        if (roomEvent is not RoomEvent.Poll { Event: var poll })
        {
            return false;
        }

        PollTally tally = IslandPoll.Tally(poll, viewer);
        (string primary, string? explain) = IslandPoll.Words(poll, tally, _environment.Localization);
        bool closed = IslandPoll.IsClosed(poll);
        // A change in state or in either line means the built labels are stale, so the host
        // rebuilds.
        if (closed != _shows.Closed || tally.DidVote != _shows.Answered || primary != _shows.Primary || explain != _shows.Explain)
        {
            return false;
        }

        // Only an icon built with progress takes new progress.
        if (_hasRing)
        {
            _icon.SetRing(tally.Progress);
        }

        // Unanswered: new votes from others bump the icon.
        if (!_shows.Answered && PollBump.Plays(_voters, poll.VoterCount))
        {
            _icon.Bump();
        }

        // Kept even when no bump plays, so the next push compares against the latest count.
        _voters = poll.VoterCount;
        return true;
    }
}
