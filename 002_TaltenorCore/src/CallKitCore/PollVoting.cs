namespace Taltenor.Core.CallKitCore;

using System.Globalization;
using Taltenor.Core.APIClient;

/// Why a vote didn't take (`PollVoting.voteRefusal(from:)`), resolved from the API's stable codes. Unknown codes (and every transport
/// failure) are `Failed`, the client's catch-all.
public static class PollVoteRefusals
{
    /// <summary>
    /// Anything that isn't an `APIError`, and any unlisted code, falls to `Failed`.
    /// </summary>
    public static PollVoteRefusal From(Exception error) => ((error as APIError)?.Code) switch
    {
        "alreadyVoted" => PollVoteRefusal.Voted,
        "pollClosed" or "eventNotFound" => PollVoteRefusal.Closed,
        _ => PollVoteRefusal.Failed,
    };
}

/// Whoever voted -- the shared core of the activity poll surfaces (`PollVoting.Book`): which polls carry a read, and whether an open one is currently being asked about. Transient
/// and per session, shared by every view so a poll read once keeps its answer everywhere, and so one not voted in stays not-voted.
public sealed class PollVoteBook
{
    /// Waiting this long after a cast before a follow-up read: a sealed vote journals before it broadcasts, so it may not yet be read.
    public static readonly TimeSpan RecheckDelay = TimeSpan.FromMilliseconds(1500);

    readonly Dictionary<string, int> _answers = new(StringComparer.Ordinal);

    /// An open poll a view can fold the caller's vote into (`mineOptionIndex`), each mapped to the answer its read found: somewhere
    /// they voted (their option -- from this read, or the vote they just cast) or somewhere they have no vote to look at.
    public IReadOnlyDictionary<string, int> Answers => _answers;

    readonly Dictionary<string, int> _notVoted = new(StringComparer.Ordinal);

    /// Open polls the caller hasn't voted in, mapped to the voter count seen when that was found (they stay key-for-key), so the rows can follow the live tally between reads.
    /// A vote moves it, and it's the only cue the already-probed poll can be asked again -- the sheet stays presented over the embed, so the list row's own probe never re-fires.
    public IReadOnlyDictionary<string, int> NotVoted => _notVoted;

    readonly HashSet<string> _asking = new(StringComparer.Ordinal);

    /// Ids being probed right now, so the next pass of the loop doesn't ask twice.
    public IReadOnlySet<string> Asking => _asking;

    /// <summary>
    /// A poll in any of the three sets is skipped. A not-voted poll only comes back through
    /// `ToRecheck`, or once `Forget` or `Reconnected` drops it.
    /// </summary>
    public ValueList<string> ToAsk(IEnumerable<PollEvent> polls) => polls.Select(p => p.Id).Where(id => !_answers.ContainsKey(id) && !_notVoted.ContainsKey(id) && !_asking.Contains(id)).ToValueList();

    /// Open polls whose tally has moved since their "not voted" read, so asking again can find a vote.
    public ValueList<string> ToRecheck(IEnumerable<PollEvent> polls) => polls.Where(poll => _notVoted.TryGetValue(poll.Id, out int seen) && seen != poll.VoterCount).Select(p => p.Id).ToValueList();

    public void Begin(string id) => _asking.Add(id);
    /// <summary>
    /// A null answer never overwrites a known vote. A probe that comes back empty after `Voted`
    /// leaves the vote in place and doesn't mark the poll not-voted.
    /// </summary>
    public void Answered(string id, int? answer, int voterCount) { _asking.Remove(id); if (answer is int a) { _answers[id] = a; _notVoted.Remove(id); } else if (!_answers.ContainsKey(id)) _notVoted[id] = voterCount; }
    /// <summary>
    /// A failed read is filed as not-voted, so the poll isn't asked again until its tally moves,
    /// `Forget` drops it, or `Reconnected` runs.
    /// </summary>
    public void ReadFailed(string id, int voterCount) => Answered(id, null, voterCount);
    /// <summary>
    /// Clears the probe and the not-voted entry too, so a read still in flight can't undo the cast
    /// vote.
    /// </summary>
    public void Voted(string id, int answer) { _asking.Remove(id); _answers[id] = answer; _notVoted.Remove(id); }
    public void Forget(string id) => _notVoted.Remove(id);
    /// <summary>
    /// Known votes are kept; every not-voted poll becomes askable again.
    /// </summary>
    public void Reconnected() => _notVoted.Clear();
    /// <summary>
    /// Keys are copied with `ToList` first because a dictionary can't be changed while it is being
    /// enumerated.
    /// </summary>
    public void Prune(IEnumerable<string> present) { var keep = new HashSet<string>(present, StringComparer.Ordinal); foreach (var id in _answers.Keys.Where(id => !keep.Contains(id)).ToList()) _answers.Remove(id); foreach (var id in _notVoted.Keys.Where(id => !keep.Contains(id)).ToList()) _notVoted.Remove(id); _asking.IntersectWith(keep); }
}

/// A poll being composed (`PollDraft`): the question and the answer rows. The ids live here rather than indexing the rows, so removing one keeps the rest of the focus where the caller left it -- the observable state is what the composer reads, and what equality compares.
public sealed class PollDraft : Taltenor.Core.Observation.ObservableObject, IEquatable<PollDraft>
{
    public const int QuestionMax = 120;
    public const int AnswerMax = 60;

    string _question = "";
    public string Question
    {
        get => _question;
        private set { if (SetProperty(ref _question, value)) OnPropertyChanged(nameof(Input)); }
    }

    ValueList<Answer> _answers = ValueList.Of(new Answer(0, ""));
    public ValueList<Answer> Answers
    {
        get => _answers;
        private set
        {
            if (!SetProperty(ref _answers, value)) return;
            // Every property derived from the rows is raised here; a new one must be added too.
            OnPropertyChanged(nameof(Filled)); OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(IsFull)); OnPropertyChanged(nameof(Input));
        }
    }

    int _nextId = 1;

    /// <summary>
    /// Blank rows are dropped after trimming, so `CanStart` and `Input` only ever count or carry
    /// non-empty answers, in row order.
    /// </summary>
    public ValueList<string> Filled => _answers.Select(answer => answer.Text.TrimmingWhitespacesAndNewlines()).Where(text => text.Length > 0).ToValueList();
    public bool CanStart => Filled.Count >= 2;
    public bool IsFull => _answers.Count >= 8;

    /// What the start command carries: the trimmed question (none when empty) and the answers to present, in order.
    public (string? Question, ValueList<string> Answers) Input
    {
        get
        {
            var q = _question.TrimmingWhitespacesAndNewlines();
            return (q.Length == 0 ? null : q, Filled);
        }
    }

    public static PollDraft Initial => new();

    public void SetQuestion(string text) => Question = Clamp(text, QuestionMax);
    /// <summary>
    /// An unknown id is ignored.
    /// </summary>
    public void SetAnswer(int id, string text) { var index = IndexOf(id); if (index < 0) return; var rows = _answers.ToList(); rows[index] = rows[index] with { Text = Clamp(text, AnswerMax) }; Answers = rows.ToValueList(); }

    /// Appends a field and returns its id, for the caller to focus; none once the format is full.
    public int? Add()
    {
        if (IsFull) return null;
        // Ids only grow and are never reused after a removal. Row 0 is the initial one, so a new
        // id can't clash with it.
        var id = _nextId++;
        Answers = _answers.Append(new Answer(id, "")).ToValueList();
        return id;
    }

    /// Drops a field (there's always one left) and returns the id to focus -- the one above, the field the row used to sit under.
    public int? Remove(int id)
    {
        var index = IndexOf(id);
        // Index 0 (the first row) and unknown ids (-1) both return null, which is what keeps one
        // row and makes `index - 1` below valid.
        if (index <= 0) return null;
        var rows = _answers.ToList();
        rows.RemoveAt(index);
        Answers = rows.ToValueList();
        return rows[index - 1].Id;
    }

    /// The field after one, to move focus down a column; none from the last one.
    public int? AnswerAfter(int id) { var index = IndexOf(id); return index >= 0 && index + 1 < _answers.Count ? _answers[index + 1].Id : null; }

    /// The longest whole-grapheme prefix of `text` that fits `limit`, leaving every kept grapheme intact.
    public static string Clamp(string text, int limit)
    {
        // The limit counts UTF-16 units, not graphemes. With limit 3, "ab😀" is 4 units: a and b
        // fit (2), the two-unit emoji would make 4, so "ab" is kept.
        if (text.Length <= limit) return text;
        var keep = 0;
        var length = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            var length_ = enumerator.GetTextElement().Length;
            if (length + length_ > limit) break;
            length += length_;
            // The end offset of the last element that fit, so the slice never cuts a grapheme in
            // half.
            keep = enumerator.ElementIndex + length_;
        }
        return text[..keep];
    }

    int IndexOf(int id) { for (var i = 0; i < _answers.Count; i++) if (_answers[i].Id == id) return i; return -1; }

    public bool Equals(PollDraft? other) => other is not null && _question == other._question && _answers == other._answers && _nextId == other._nextId;
    public override bool Equals(object? obj) => obj is PollDraft other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(_question, _answers.Count, _nextId);
    public override string ToString() => $"PollDraft(question: \"{_question}\", answers: {_answers}, nextId: {_nextId})";

    public sealed record Answer(int Id, string Text);
}

public static class RoomEventsBusy
{
    /// The running timer (or open poll) that made a start come back eventBusy: the snapshot's events still live -- a timer in the running beyond point, an open poll -- of the shared kind that failed. Pure.
    public static RoomEvent? Find(IEnumerable<RoomEvent> events, SharedEventKind kind, double serverNow) => events.FirstOrDefault(item => item switch
    {
        RoomEvent.Timer { Event: { State: TimerEvent.TimerState.Paused } } => kind == SharedEventKind.Timer,
        RoomEvent.Timer { Event: { State: TimerEvent.TimerState.Running running } } => kind == SharedEventKind.Timer && running.EndsAt > serverNow,
        RoomEvent.Poll { Event: { State: PollEvent.PollState.Open } } => kind == SharedEventKind.Poll,
        _ => false,
    });
}

/// What a composer's start -- starting a timer, casting a poll -- ran into: an `eventBusy` refusal carries the room's live timer for the caller to confirm a replacement, and every other failure (a lost link, a missing per-kind right, a rate limit) is `Failed`, for an alert. Backs `runEventStart` together with `RoomEventsBusy.find`.
public abstract record EventStartOutcome
{
    /// <summary>
    /// The private constructor limits the cases to the three nested records.
    /// </summary>
    private EventStartOutcome() { }

    public sealed record Started : EventStartOutcome { public static readonly Started Value = new(); public Started() { } }
    public sealed record Busy(string? EventId) : EventStartOutcome;
    public sealed record Failed : EventStartOutcome { public static readonly Failed Value = new(); public Failed() { } }

    /// <summary>
    /// Passing negative infinity as the server time makes every running timer in the snapshot count
    /// as live, whatever the clock says. With no snapshot, or no live event of this kind in it, the
    /// result is `Busy` with a null id, not `Failed`.
    /// </summary>
    public static EventStartOutcome Refusal(Exception error, SharedEventKind kind = SharedEventKind.Timer) => error is APIError { Code: "eventBusy" } apiError ? new Busy(RoomEventsBusy.Find(apiError.EventsSnapshot is { } eventsSnapshot ? RoomEventsMeta.Parse(eventsSnapshot) : ValueList<RoomEvent>.Empty, kind, double.NegativeInfinity)?.Id) : Failed.Value;
}
