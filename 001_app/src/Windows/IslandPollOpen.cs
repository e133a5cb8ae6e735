/*
 * Builds the expanded poll card in the island: a header with the progress icon, question and fold
 * button, a stack of answer rows, and a footer with the voter count and one action button. The
 * constructor lays out the fixed frame, and BuildRows then fills it once. While the user can still
 * vote it adds pickable rows; once they have voted or the poll has closed it adds animated result
 * bars. TryUpdate accepts a later event for the same poll only when its Shape string matches the
 * one captured at construction, and then patches the ring, count and bars in place. Taps on pick
 * rows go through Pick, which writes the shared IslandPollChoice and recolours the rows and the
 * vote button.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;
using static Taltenor.Core.Windows.Island.IslandModel;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Taltenor.App.Windows;

// windows/Taltenor/Island/IslandPollOpen.cs: the open message: the question, the
// answer choices while voting, the results once the user has voted or the poll
// has closed, and the vote and end-poll buttons.
internal sealed class IslandPollOpen : Grid, IIslandContent
{
    private readonly IslandActions _actions;
    private readonly IslandLayerEnvironment _environment;
    private readonly IslandPollChoice _choice;
    private readonly StackPanel _answers;
    /// <summary>
    /// Holds the one action button that BuildRows chooses for the footer: vote, end poll or
    /// dismiss.
    /// </summary>
    private readonly Grid _footerEnd = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly IslandIcon _icon;
    private readonly IslandFadeText _count;
    /// <summary>
    /// Fixed at construction; TryUpdate compares each incoming event's shape against it and refuses
    /// any event whose shape differs.
    /// </summary>
    private readonly string _shape;
    /// <summary>
    /// BuildRows fills only one of these two lists, because ShowsResults picks a single kind of row
    /// for the whole card.
    /// </summary>
    private readonly List<PickRow> _picks = [];
    private readonly List<ResultRow> _results = [];

    // The card's current poll. TryUpdate mutates the stacks' rows in place
    // against it, so a restyle arrives exactly as fresh content would have
    // built it.
    private PollEvent _poll;
    private PollTally _tally;
    private IslandViewer _viewer;
    /// <summary>
    /// Null when the card shows results, so TryUpdate and Pick skip the vote button through the
    /// null-conditional call.
    /// </summary>
    private VoteButtonParts? _vote;

    /// <summary>
    /// The fields are stored first because Shape, Compact, CountText and BuildRows all read them.
    /// BuildRows runs last, once _answers and the footer are in the panel.
    /// </summary>
    public IslandPollOpen(PollEvent poll, PollTally tally, IslandViewer viewer,
        IslandActions actions, IslandLayerEnvironment environment, Action onFold,
        IslandPollChoice choice)
    {
        _poll = poll;
        _tally = tally;
        _viewer = viewer;
        _actions = actions;
        _environment = environment;
        _choice = choice;
        // The card never recomputes its own shape. A later change of kind, answers, outcome or the
        // user's pick therefore has to arrive as fresh content.
        _shape = Shape(poll, tally, viewer);
        var localization = environment.Localization;

        var compact = Compact;
        var padding = compact ? 12 : 16;
        // Caps the card at 400, or narrower when the environment supplies a smaller FitWidth.
        // RowWidth derives from this value, for example 400 − 2×16 = 368 when not compact.
        Width = Math.Min(400, environment.FitWidth ?? 400);
        HorizontalAlignment = HorizontalAlignment.Left;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);

        var panel = new StackPanel { Spacing = compact ? 10 : 14, Margin = new Thickness(padding) };
        var label = localization.Format("room.poll.by", poll.By.Name);

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // With a question the header stacks two text lines, so the icon, texts and fold button
        // align to the top; with only the byline they centre on one line.
        var align = poll.Question is null ? VerticalAlignment.Center : VerticalAlignment.Top;
        // A closed poll passes null progress, so its icon gets no progress ring, and TryUpdate
        // also skips SetRing once the poll is closed.
        _icon = IslandPoll.Icon(IsClosed ? null : tally.Progress, compact ? 26 : 30, compact ? 14 : 15);
        _icon.VerticalAlignment = align;
        header.Children.Add(_icon);
        var texts = new StackPanel { VerticalAlignment = align };
        if (poll.Question is { } question)
        {
            texts.Children.Add(IslandStyle.Text(label, 12, IslandStyle.Meta));
            var heading = IslandContent.Heading(IslandStyle.Text(question, compact ? 13 : 15, IslandStyle.Title, 600));
            var size = compact ? 13 : 15;
            var (asc, desc) = TaltenorFont.MacLine(MacFace.Body, size);
            // Limits the wrapping question to 2 lines when compact and 3 otherwise, using the body
            // face's ascent and descent at the same font size as the text.
            IslandStyle.SetLine(heading, asc, desc, compact ? 2 : 3);
            heading.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(heading);
        }
        else
        {
            // Without a question, the byline itself becomes the heading at title size and weight.
            texts.Children.Add(IslandContent.Heading(IslandStyle.Text(label, compact ? 13 : 15, IslandStyle.Title, 600)));
        }
        Grid.SetColumn(texts, 1);
        header.Children.Add(texts);
        var fold = IslandFoldButton.Make(poll.Id, environment, onFold, true);
        fold.VerticalAlignment = align;
        Grid.SetColumn(fold, 2);
        header.Children.Add(fold);
        panel.Children.Add(header);

        _answers = new StackPanel { Spacing = compact ? 6 : 8 };
        panel.Children.Add(_answers);

        var footer = new Grid { MinHeight = 28, ColumnSpacing = 12 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The count text fades between values, and its factory builds each new block at size 12 in
        // the meta style, centred vertically.
        _count = new IslandFadeText(CountText(), words =>
        {
            var text = IslandStyle.Text(words, 12, IslandStyle.Meta);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        })
        { VerticalAlignment = VerticalAlignment.Center };
        footer.Children.Add(_count);
        Grid.SetColumn(_footerEnd, 1);
        footer.Children.Add(_footerEnd);
        panel.Children.Add(footer);

        Children.Add(panel);
        BuildRows();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new IslandGroupPeer(this);

    private bool Compact => _environment.Compact;
    private double RowHeight => Compact ? 32 : 40;
    private double RowRadius => Compact ? 10 : 12;
    private double RowFont => Compact ? 12 : 13;
    /// <summary>
    /// Subtracts the panel padding on both sides so rows match the constructor's Margin: compact
    /// 12, otherwise 16.
    /// </summary>
    private double RowWidth => Width - 2 * (Compact ? 12 : 16);
    private bool IsClosed => IslandPoll.IsClosed(_poll);
    /// <summary>
    /// A user who has already voted sees results even while the poll is still open.
    /// </summary>
    private bool ShowsResults => IsClosed || _tally.DidVote;

    /// <summary>
    /// Chooses the closed or the voted phrase by the poll's state. Both pass the voted count as the
    /// leading count and the total, formatted invariantly, as the only argument.
    /// </summary>
    private string CountText()
    {
        var localization = _environment.Localization;
        var total = _tally.Total.ToString(CultureInfo.InvariantCulture);
        return IsClosed
            ? localization.FormatLeadingCount("room.poll.closed", _tally.Voted, [total])
            : localization.FormatLeadingCount("room.poll.voted", _tally.Voted, [total]);
    }

    // Everything a restyle leaves in place: kind and question, the answers, the
    // outcome (which the accent ring, the trophy and the result bars read), and
    // the user's own pick, which only the local vote settings carry. The winner
    // and tie indices join the viewer entry, so a peer's vote re-tallies the
    // open card instead of folding it away.
    private static string Shape(PollEvent poll, PollTally tally, IslandViewer viewer)
    {
        // The outcome joins the shape only once the poll is closed. A winner at index 2 gives
        // "w2", a tie over 0 and 1 gives "t0,1", and no outcome gives "n".
        var outcome = IslandPoll.IsClosed(poll) ? tally.Outcome switch
        {
            PollTally.PollOutcome.Winner winner => $"w{winner.Index}",
            PollTally.PollOutcome.Tie tie => "t" + string.Join(",", tie.Indices),
            _ => "n",
        } : "";
        // -1 marks a poll the user has not voted on locally.
        var entry = viewer.MyPollVotes.TryGetValue(poll.Id, out var voted) ? voted : -1;
        // Joins the answers, the question, the author's name and the state flags with a
        // control-character separator, so a null question still adds one element. For an open poll
        // the user has not voted on, the last element is "False|False|-1|".
        return string.Join("\u001f", poll.Answers.Append(poll.Question ?? "\0").Append(poll.By.Name)
            .Append($"{IslandPoll.IsClosed(poll)}|{tally.DidVote}|{entry}|{outcome}"));
    }

    /// <summary>
    /// Returns false for another event kind, another poll id or any change of shape, so the caller
    /// replaces the card. Otherwise it swaps in the new poll, tally and viewer and patches the live
    /// visuals.
    /// </summary>
    public bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer)
    {
        if (roomEvent is not RoomEvent.Poll { Event: var poll } || poll.Id != _poll.Id)
        {
            return false;
        }
        // Tallies against the incoming viewer, because the shape includes that viewer's own vote.
        var tally = IslandPoll.Tally(poll, viewer);
        if (Shape(poll, tally, viewer) != _shape)
        {
            return false;
        }
        // Keeps the old poll so the voter counts before and after can decide the bump and the
        // count's fade.
        var before = _poll;
        _poll = poll;
        _tally = tally;
        _viewer = viewer;
        if (!IsClosed)
        {
            _icon.SetRing(tally.Progress);
        }
        // PollBump.Plays compares the old and new voter counts to decide whether the icon bumps.
        if (PollBump.Plays(before.VoterCount, poll.VoterCount))
        {
            _icon.Bump();
        }
        // The second argument is true only when the voter count actually changed.
        _count.Set(CountText(), before.VoterCount != poll.VoterCount);

        // _results is empty while the card shows pick rows, so this loop only ever touches result
        // bars.
        for (var index = 0; index < _results.Count; index++)
        {
            _results[index].Update(Share(index), Count(index));
        }
        // A new viewer may have started or finished voting, which changes whether the vote button
        // is ready.
        _vote?.SetReady(IsVoteReady);
        return true;
    }

    /// <summary>
    /// An index past the end of the tally's shares or the poll's counts reads as 0, so a shorter
    /// list never throws.
    /// </summary>
    private double Share(int index) => index < _tally.Shares.Count ? _tally.Shares[index] : 0;
    private int Count(int index) => index < _poll.Counts.Count ? _poll.Counts[index] : 0;
    /// <summary>
    /// Ready requires a stored choice for this poll and no vote already in flight.
    /// </summary>
    private bool IsVoteReady => _choice[_poll.Id] is not null && !_viewer.IsVoting;

    /// <summary>
    /// Adds one row per answer, then one footer button: vote while choosing, end poll after voting
    /// on an open poll, or dismiss once the poll is closed.
    /// </summary>
    private void BuildRows()
    {
        for (var index = 0; index < _poll.Answers.Count; index++)
        {
            if (ShowsResults)
            {
                var row = Result(index, _poll.Answers[index]);
                _results.Add(row);
                _answers.Children.Add(row);
            }
            else
            {
                var row = new PickRow(this, index, _poll.Answers[index]);
                _picks.Add(row);
                _answers.Children.Add(row.Button);
            }
        }
        var localization = _environment.Localization;
        if (!ShowsResults)
        {
            _vote = VoteButton();
            _footerEnd.Children.Add(_vote.Button);
        }
        else if (!IsClosed)
        {
            // _poll.Id is read at tap time; TryUpdate only ever accepts the same id. When EndPoll
            // is not provided, the tap does nothing.
            _footerEnd.Children.Add(new IslandButton(_poll.Id, Layer.Open, _environment,
                IslandGhostLabel.Make(localization["room.poll.endPoll"]), () => _actions.EndPoll?.Invoke(_poll.Id),
                ringRadius: 11, accessibilityLabel: localization["room.poll.endPoll"]));
        }
        else
        {
            _footerEnd.Children.Add(new IslandButton(_poll.Id, Layer.Open, _environment,
                IslandGhostLabel.Make(localization["room.timer.dismiss"]), () => _actions.Dismiss?.Invoke(_poll.Id),
                ringRadius: 11, accessibilityLabel: localization["room.timer.dismiss"]));
        }
    }

    // Recolours the rows and the button without rebuilding the panel: a tap
    // does not restyle the card.
    private void Pick(int index)
    {
        var before = _choice[_poll.Id];
        _choice[_poll.Id] = index;
        foreach (var pick in _picks)
        {
            pick.Show(before, index);
        }
        _vote?.SetReady(IsVoteReady);
    }

    // Answer bars sit under the text, each a continuous surface wide for its
    // share; the sender's own pick trails the answer with a check.
    private ResultRow Result(int index, string answer)
    {
        // True only on a closed poll, for the winning index or for every index in a tie. Winning
        // rows get bold title text and the winner bar.
        var winner = IsClosed && _tally.Outcome switch
        {
            PollTally.PollOutcome.Winner winning => winning.Index == index,
            PollTally.PollOutcome.Tie tie => tie.Indices.Contains(index),
            _ => false,
        };
        // Comes from the viewer's local vote record. It adds the check mark and extends the row's
        // accessible name with the your-answer phrase.
        var mine = _viewer.MyPollVotes.TryGetValue(_poll.Id, out var pick) && pick == index;
        var localization = _environment.Localization;

        var width = RowWidth;
        var weight = winner ? 600 : 400;
        var color = winner ? IslandStyle.Title : IslandStyle.Ink;
        var rowFont = RowFont;
        var number = new IslandFadeText(Count(index).ToString(CultureInfo.InvariantCulture), words =>
        {
            var text = IslandStyle.Text(words, rowFont, Colors.Text.Secondary, 500, true);
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        })
        { VerticalAlignment = VerticalAlignment.Center };
        // The accessible name carries the your-answer phrase, while the visible label shows only
        // the answer and the check.
        var row = new ResultRow(mine ? answer + ", " + localization["room.poll.yourAnswer"] : answer, number,
            width, Share(index), Count(index))
        { Height = RowHeight, Width = width };
        // The layering order matters: the background rectangle goes first, then the share bar
        // scaled from the left, then the text line on top.
        row.Children.Add(new Rectangle { Fill = WebPaint.Brush(IslandStyle.RowFill) });
        row.Bar.Fill = WebPaint.Brush(winner ? IslandStyle.WinnerBar : IslandStyle.ShareBar);
        row.Children.Add(row.Bar);

        // There are four columns: the answer, an optional check, a star filler that pushes the
        // count right, and the count in column 3.
        var line = new Grid { ColumnSpacing = 8, Margin = new Thickness(12, 0, 12, 0) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = IslandStyle.Text(answer, RowFont, color, weight);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(label);
        if (mine)
        {
            var check = new IconView(TaltenorIcon.Check, 13)
            { Token = IslandStyle.Icon, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(check, 1);
            line.Children.Add(check);
        }
        Grid.SetColumn(number, 3);
        line.Children.Add(number);
        row.Children.Add(line);
        // Clipping rounds the corners of the background and the bar together.
        IslandContent.ClipRounded(row, RowRadius);
        return row;
    }

    /// <summary>
    /// The button starts in the off style, and SetReady applies the real state before the parts are
    /// returned.
    /// </summary>
    private VoteButtonParts VoteButton()
    {
        var localization = _environment.Localization;
        var fill = IslandShapes.Rounded(11, IslandStyle.ControlOff);
        var words = IslandStyle.Silent(IslandStyle.Text(localization["room.poll.vote"], 12, Colors.Text.Disabled, 600));
        words.Margin = new Thickness(12, 0, 12, 0);
        words.VerticalAlignment = VerticalAlignment.Center;
        var label = new Grid { Height = 28 };
        label.Children.Add(fill);
        label.Children.Add(words);
        // The handler captures pollId and model as locals, but reads _choice, _viewer and _actions
        // when tapped.
        var pollId = _poll.Id;
        var model = _environment.Model;
        var parts = new VoteButtonParts(new IslandButton(pollId, Layer.Open, _environment, label, async () =>
        {
            // Ignores a tap when nothing is chosen, a vote is already in flight, or no vote action
            // is wired.
            if (_choice[pollId] is not { } index || _viewer.IsVoting || _actions.Vote is not { } vote)
            {
                return;
            }
            try
            {
                // Folds only once the vote has landed.
                if (await vote(pollId, index) && model is not null)
                {
                    model.FoldAfterResults(pollId);
                }
            }
            catch (Exception exception)
            {
                // A failed vote is logged by exception type only and leaves the card as it was.
                Taltenor.Core.App.Log.App("island: vote failed: " + exception.GetType().Name);
            }
        }, ringRadius: 11, accessibilityLabel: localization["room.poll.vote"], pressedScale: 0.92), fill, words);
        parts.SetReady(IsVoteReady);
        return parts;
    }

    // A choice row: an un-chosen one sits on the next layer's surface, chosen
    // swaps to the neutral row over which the accent ring and radio dot paint.
    // Show morphs between the two in place; the row never leaves the panel.
    private sealed class PickRow
    {
        private readonly IslandPollOpen _owner;
        private readonly int _index;
        private readonly ContinuousRectangle _fill;
        private readonly Microsoft.UI.Xaml.Shapes.Ellipse _radio;
        private readonly TextBlock _text;

        /// <summary>
        /// Builds a label grid sized from the owner's row metrics: a fill behind a 16×16 radio and
        /// the trimmed answer text. It paints the current selection at once, so a choice already in
        /// the map shows on first draw.
        /// </summary>
        public PickRow(IslandPollOpen owner, int index, string answer)
        {
            _owner = owner;
            _index = index;
            var label = new Grid { Height = owner.RowHeight, Width = owner.RowWidth };
            _fill = IslandShapes.Rounded(owner.RowRadius, IslandStyle.RowFill);
            label.Children.Add(_fill);
            var radioHost = new Grid { Width = 16, Height = 16 };
            _radio = new Microsoft.UI.Xaml.Shapes.Ellipse();
            radioHost.Children.Add(_radio);
            _text = IslandStyle.Silent(IslandStyle.Text(answer, owner.RowFont, IslandStyle.Ink));
            _text.TextTrimming = TextTrimming.CharacterEllipsis;
            var line = IslandStyle.Row(10, radioHost, _text);
            line.Margin = new Thickness(12, 0, 12, 0);
            label.Children.Add(line);

            Button = new IslandButton(owner._poll.Id, Layer.Open, owner._environment,
                label, () => owner.Pick(index), ringRadius: owner.RowRadius, accessibilityLabel: answer);
            // Gives the button the live selection state and the same Pick handler that a tap uses.
            Button.SetSelectable(() => IsSelected, () => owner.Pick(index));
            Draw(IsSelected);
        }

        public IslandButton Button { get; }
        /// <summary>
        /// The row stores no selection of its own; it reads the owner's shared choice map each
        /// time.
        /// </summary>
        private bool IsSelected => _owner._choice[_owner._poll.Id] == _index;

        /// <summary>
        /// Only the row leaving the selection and the row entering it redraw. Moving from 1 to 3
        /// redraws rows 1 and 3 while the rest return early, and tapping the chosen row again
        /// changes nothing.
        /// </summary>
        public void Show(int? before, int now)
        {
            var was = before == _index;
            var selected = now == _index;
            if (was == selected)
            {
                return;
            }
            Draw(selected);
            Button.SelectionChanged(was, selected);
        }

        /// <summary>
        /// Selected rows get the picked fill with a 1.5 accent stroke, a 5-thick accent ring on the
        /// radio, and title-coloured text. Unselected rows get the plain fill, no stroke and a
        /// 2-thick off ring.
        /// </summary>
        private void Draw(bool selected)
        {
            _fill.Fill = WebPaint.Brush(selected ? IslandStyle.RowPicked : IslandStyle.RowFill);
            _fill.Stroke = selected ? WebPaint.Brush(Colors.Accent) : null;
            _fill.StrokeThickness = selected ? 1.5 : 0;
            _radio.Stroke = WebPaint.Brush(selected ? Colors.Accent : IslandStyle.RadioOff);
            _radio.StrokeThickness = selected ? 5 : 2;
            _text.Foreground = WebPaint.Brush(selected ? IslandStyle.Title : IslandStyle.Ink);
        }
    }

    // The bars' own automation peer: without it the bar of accessibility decays
    // to a bare Grid holding two rectangles and a label.
    private sealed class ResultRow : Grid
    {
        /// <summary>
        /// Scaling the bar's X from its left edge turns a share into a width: 0.25 on a 368-wide
        /// row shows a 92-wide bar.
        /// </summary>
        private readonly ScaleTransform _share = new() { ScaleY = 1 };
        private readonly string _name;
        private readonly IslandFadeText _number;
        /// <summary>
        /// Holds the share last animated to, so an unchanged share starts no new storyboard.
        /// </summary>
        private double _target;
        private int _count;

        public ResultRow(string name, IslandFadeText number, double width, double share, int count)
        {
            _name = name;
            _number = number;
            _count = count;
            _target = share;
            AutomationProperties.SetName(this, name);
            // Negative shares clamp to 0 both here and in Update.
            _share.ScaleX = Math.Max(0, share);
            // Stretching is a layout pass away; the bar meets its real width
            // there rather than ever being seen at the metric's stand-in.
            Bar = new Rectangle { Width = Math.Max(0, width), HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = _share };
        }

        public Rectangle Bar { get; }

        /// <summary>
        /// A changed share animates ScaleX from its current value to the new share, using the
        /// PollResultsMotion duration and curve. A changed count refreshes the number and raises a
        /// value-changed event carrying the old and new counts.
        /// </summary>
        public void Update(double share, int count)
        {
            if (share != _target)
            {
                _target = share;
                var (duration, curve) = PollResultsMotion.Bar;
                var animation = new DoubleAnimationUsingKeyFrames();
                animation.KeyFrames.Add(new SplineDoubleKeyFrame
                {
                    KeyTime = TimeSpan.FromSeconds(duration),
                    Value = Math.Max(0, share),
                    KeySpline = IslandFade.Spline(curve),
                });
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, _share);
                Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, "ScaleX");
                var storyboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
                storyboard.Children.Add(animation);
                storyboard.Begin();
            }
            if (count != _count)
            {
                var before = _count;
                _count = count;
                _number.Set(count.ToString(CultureInfo.InvariantCulture), true);
                // When automation has not created a peer for the row, no event is raised.
                var peer = FrameworkElementAutomationPeer.FromElement(this);
                peer?.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty,
                    before.ToString(System.Globalization.CultureInfo.InvariantCulture), Value);
            }
        }

        private string Value => _count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        protected override AutomationPeer OnCreateAutomationPeer() => new ResultPeer(this);

        /// <summary>
        /// Exposes the row as a read-only value control named by its answer, with the vote count as
        /// its value. It reports no children, so the inner rectangles and text stay out of the
        /// automation tree.
        /// </summary>
        private sealed class ResultPeer(ResultRow row) : FrameworkElementAutomationPeer(row), Microsoft.UI.Xaml.Automation.Provider.IValueProvider
        {
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
            protected override string GetNameCore() => row._name;
            protected override bool IsControlElementCore() => true;
            protected override IList<AutomationPeer> GetChildrenCore() => [];

            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);

            public string Value => row.Value;
            public bool IsReadOnly => true;
            /// <summary>
            /// The count cannot be written through automation; any attempt throws.
            /// </summary>
            public void SetValue(string value) => throw new InvalidOperationException("a poll's count is read only");
        }
    }

    // The vote button's fill and label, so a restyled choice recolours them
    // without rebuilding the footer.
    private sealed class VoteButtonParts(IslandButton button, ContinuousRectangle fill, TextBlock words)
    {
        public IslandButton Button => button;

        /// <summary>
        /// Ready gives the deep indigo fill with no edge and a white label, and enables the button.
        /// Not ready gives the off fill with a 1-wide edge and the disabled text colour, and
        /// disables the button.
        /// </summary>
        public void SetReady(bool ready)
        {
            fill.Fill = WebPaint.Brush(ready ? Colors.DeepIndigo.Base : IslandStyle.ControlOff);
            fill.Stroke = ready ? null : WebPaint.Brush(IslandStyle.ControlOffEdge);
            fill.StrokeThickness = ready ? 0 : 1;
            words.Foreground = WebPaint.Brush(ready ? IslandStyle.White : Colors.Text.Disabled);
            button.IsEnabled = ready;
        }
    }
}
