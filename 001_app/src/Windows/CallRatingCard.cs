/*
 * Shows a rating card with a title, a close button, a row of five star buttons and an area below
 * them that holds either a "what was wrong" link or a thank-you line. Clicks, arrow keys and
 * pointer movement change the shared `_picked` and `_hover` state, and `Redraw` repaints
 * everything from that state. Sending goes through `Save`, which either sends at once or after
 * `CallRatingRules.SavePause`, and five stars start a timed close. Two cancellation sources track
 * the pending send and the pending close, so a newer choice replaces an older one. When the card
 * is unloaded, `Flush` sends any answer still waiting out its pause.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using CallRatingRules = Taltenor.Core.Windows.CallRatingCard;

namespace Taltenor.App.Windows;

/// <summary>
/// Asks for a star rating of a finished call. A click files the answer at once,
/// the arrow keys file it after a short pause, and five stars thank the user and
/// close the card after a moment. A choice still waiting is filed when the card
/// is unloaded.
/// </summary>
internal sealed class CallRatingCard : GroupPanel
{
    readonly PendingCallRating _rating;
    readonly WorkspacesAPI _api;
    readonly Localization _l;
    /// <summary>
    /// Called with whether keyboard focus was inside the card at the moment of closing, taken from
    /// `HoldsFocus`.
    /// </summary>
    readonly Action<bool> _onClose;
    readonly Action _onWhatWasWrong;
    readonly TextBlock _title;
    readonly StackPanel _column = new();
    readonly PlainButton _close = new() { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
    readonly GroupPanel _row = new(false);
    /// <summary>
    /// The star with `Number` n sits at index n - 1; `OnStarKey` relies on this when it moves
    /// focus.
    /// </summary>
    readonly StarButton[] _stars = new StarButton[5];
    readonly Grid _after = new() { Margin = new Thickness(0, 12, 0, 0) };

    /// <summary>
    /// Records which content `_after` holds, built from its kind plus its localized text, so a
    /// change of language also rebuilds it.
    /// </summary>
    string? _afterKey;
    /// <summary>
    /// Null means nothing is chosen yet. `_hover`, when set, takes precedence over this for
    /// painting only.
    /// </summary>
    int? _picked;
    int? _hover;
    /// <summary>
    /// Each source is replaced by a new one on every close or save request, and the old one is
    /// cancelled first.
    /// </summary>
    CancellationTokenSource? _closeTask, _saveTask;
    /// <summary>
    /// Holds the stars of a keyboard choice whose pause has not ended yet. It is cleared when the
    /// pause ends, when a click replaces it, or when `Flush` sends it.
    /// </summary>
    int? _queued;

    public CallRatingCard(PendingCallRating rating, WorkspacesAPI api, Localization l,
        Action<bool> onClose, Action onWhatWasWrong, int? initialStars = null) : base(false)
    {
        _rating = rating;
        _api = api;
        _l = l;
        _onClose = onClose;
        _onWhatWasWrong = onWhatWasWrong;
        // A preset rating is only shown: it is not sent, and five preset stars do not start the
        // timed close.
        _picked = initialStars;
        Width = 340;
        HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(new ContinuousRectangle { Radius = 20, Fill = WebPaint.Brush(Web.BgSurface), ShapeShadow = new ShadowSpec(Web.Shadow(0.55), 32, 0, 24) });
        Children.Add(WebSurfaces.Hairline(0.05, 20));
        _column.Padding = new Thickness(18, 16, 16, 16);
        Children.Add(_column);

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _title = WebSurfaces.Text("", MacFace.Ui, 15, Web.Ink, 600);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        header.Children.Add(_title);
        var glyph = new Grid();
        var icon = IconView.Create(TaltenorIcon.Close, 12, Web.InkSubtle);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        glyph.Children.Add(icon);
        var ring = new CircleShape();
        glyph.Children.Add(ring);
        new FocusRing(_close, ring, 14, Tokens.Colors.Accent);
        _close.Content = glyph;
        AutomationProperties.SetAutomationId(_close, TaltenorIcons.Name(TaltenorIcon.Close));
        _close.Click += (_, _) => Close();
        Grid.SetColumn(_close, 1);
        header.Children.Add(_close);
        _column.Children.Add(header);

        var stars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (var number = 1; number <= 5; number++)
        {
            var star = new StarButton(number);
            // `star` is declared inside the loop, so each handler reports its own star's `Number`
            // from 1 to 5.
            star.Click += (_, _) => Pick(star.Number, fromKeyboard: false);
            star.PointerEntered += (_, _) => Hover(star.Number);
            // Passing false means this handler runs only for key presses that nothing nearer has
            // already marked as handled.
            star.AddHandler(KeyDownEvent, new KeyEventHandler(OnStarKey), false);
            _stars[number - 1] = star;
            stars.Children.Add(star);
        }
        _row.Children.Add(stars);
        _row.HorizontalAlignment = HorizontalAlignment.Left;
        _row.Margin = new Thickness(-6, 8, 0, 0);
        // Leaving the whole row clears the hover, so the painting falls back to the picked rating.
        _row.PointerExited += (_, _) => Hover(null);
        _column.Children.Add(_row);
        _column.Children.Add(_after);

        // Key presses bubble up to the card, so Escape closes it from the stars, the link or the
        // close button.
        KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape) return;
            args.Handled = true;
            Close();
        };
        Loaded += (_, _) => AccessibilityAnnouncer.Announce(this, l["feedback.rating.title"]);
        Unloaded += (_, _) => Flush();
        Redraw();
        // `Redraw` reads every string on each run, which lets the same method serve language
        // changes as well as state changes.
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    /// <summary>Whether the keyboard is in it, the stars or the link below them.</summary>
    bool HoldsFocus => FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused && IsInside(focused);

    bool IsInside(DependencyObject node)
    {
        // Walks up the visual parents from the focused element until it reaches the root. The
        // result is true when the card is the element itself or one of its ancestors.
        for (DependencyObject? current = node; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current == this) return true;
        }
        return false;
    }

    void Redraw()
    {
        var l = _l;
        Label = l["feedback.rating.title"];
        _title.Text = l["feedback.rating.title"];
        AutomationProperties.SetName(_close, l["common.close"]);
        ToolTipService.SetToolTip(_close, l["common.close"]);
        _row.Label = l["feedback.rating.title"];

        // For example, hovering star 3 with 5 picked fills three stars; with no hover and no pick,
        // no stars are filled.
        var shown = _hover ?? _picked ?? 0;
        // A roving tab stop: Tab reaches only the picked star, or star 1 when nothing is picked. A
        // star that currently has focus keeps `IsTabStop` so that it does not lose focus.
        var tabStopStar = _picked ?? 1;
        foreach (var star in _stars)
        {
            star.Paint(filled: star.Number <= shown, picked: _picked == star.Number);
            star.IsTabStop = star.Number == tabStopStar || star.FocusState != FocusState.Unfocused;
            AutomationProperties.SetName(star, l.FormatCount("feedback.rating.star", star.Number));
        }

        // A pick from 1 to 4 gives the link and a pick of 5 gives the thanks line. A null pick
        // fails both patterns, so the area stays empty.
        var key = _picked is < 5 ? "link:" + l["feedback.rating.whatWasWrong"]
            : _picked == 5 ? "thanks:" + l["feedback.rating.thanks"]
            : null;
        // Rebuilding only when the key changes keeps the same link element across hover repaints,
        // so a focused link stays focused.
        if (key != _afterKey)
        {
            _afterKey = key;
            _after.Children.Clear();
            if (_picked is < 5)
            {
                var link = new WhatWasWrongLink(l["feedback.rating.whatWasWrong"]);
                link.Click += (_, _) => _onWhatWasWrong();
                _after.Children.Add(link);
            }
            else if (_picked == 5)
                _after.Children.Add(WebSurfaces.Text(l["feedback.rating.thanks"], MacFace.Ui, 13, Web.InkSubtle, 400));
        }
        // Collapsing the empty grid also removes its top margin from the layout.
        _after.Visibility = _after.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Hover(int? number)
    {
        _hover = number;
        Redraw();
    }

    sealed class StarButton : PlainButton
    {
        readonly Grid _glyph = new();
        readonly ContinuousRectangle _ring = new() { Radius = 10, StrokeThickness = 2 };
        bool _filled = true, _picked;

        public StarButton(int number)
        {
            Number = number;
            Width = 36;
            Height = 36;
            // A transparent background, unlike a null one, makes the whole 36 by 36 area respond
            // to the pointer.
            var content = new Grid { Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0)) };
            content.Children.Add(_glyph);
            content.Children.Add(_ring);
            Content = content;
            GotFocus += (_, _) => PaintRing();
            LostFocus += (_, _) => PaintRing();
            Paint(filled: false, picked: false);
        }

        public int Number { get; }

        public void Paint(bool filled, bool picked)
        {
            _picked = picked;
            // The icon is rebuilt only when the fill state changes. A change in the picked state
            // alone just updates the ring and what the automation peer reports.
            if (filled != _filled || _glyph.Children.Count == 0)
            {
                _filled = filled;
                _glyph.Children.Clear();
                var icon = filled ? TaltenorIcon.StarFilled : TaltenorIcon.StarOutline;
                var star = IconView.Create(icon, 22, filled ? Web.WarningText : Web.InkMuted);
                // If no icon is created the glyph stays empty, so the next `Paint` tries again
                // because the child count is still zero.
                if (star is not null)
                {
                    star.HorizontalAlignment = HorizontalAlignment.Center;
                    star.VerticalAlignment = VerticalAlignment.Center;
                    _glyph.Children.Add(star);
                }
                AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(icon));
            }
            PaintRing();
        }

        /// <summary>
        /// The ring is shown only while the star has focus and `FocusVisibility` reports keyboard
        /// use; otherwise a fully transparent accent brush is used.
        /// </summary>
        void PaintRing() => _ring.Stroke = WebPaint.Brush(FocusState != FocusState.Unfocused && FocusVisibility.Shared.IsKeyboardDriven
            ? Tokens.Colors.Accent : Tokens.Colors.Accent.Opacity(0));

        protected override AutomationPeer OnCreateAutomationPeer() => new StarPeer(this);

        /// <summary>
        /// Adds the SelectionItem pattern, so assistive technology reports the picked star as
        /// selected. `Select` invokes the button, which raises `Click` and so files the rating the
        /// same way a mouse click does.
        /// </summary>
        sealed class StarPeer(StarButton star) : ButtonAutomationPeer(star), ISelectionItemProvider
        {
            public bool IsSelected => star._picked;
            public IRawElementProviderSimple? SelectionContainer => null;

            public void AddToSelection() { }
            public void RemoveFromSelection() { }
            public void Select() => Invoke();

            protected override object? GetPatternCore(PatternInterface patternInterface)
                => patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
        }
    }

    /// <summary>
    /// Link to say what was wrong, drawn in the accent colour with an underline
    /// and a chevron. It is aligned left so it does not stretch across the row.
    /// </summary>
    sealed class WhatWasWrongLink : PlainButton
    {
        public WhatWasWrongLink(string words)
        {
            HorizontalAlignment = HorizontalAlignment.Left;
            var column = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var underlined = new Grid();
            var color = Web.Accent300.OnLight(Tokens.Light.Accent);
            var text = WebSurfaces.Text(words, MacFace.Ui, 14, color, 500);
            AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
            underlined.Children.Add(text);
            underlined.Children.Add(new Rectangle { Fill = WebPaint.Brush(color), Height = 1, VerticalAlignment = VerticalAlignment.Bottom });
            column.Children.Add(underlined);
            var chevron = IconView.Create(TaltenorIcon.ChevronRight, 11, color);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAccessibilityView(chevron, AccessibilityView.Raw);
            column.Children.Add(chevron);
            var box = new Grid();
            box.Children.Add(column);
            var ring = new ContinuousRectangle();
            box.Children.Add(ring);
            new FocusRing(this, ring, 4, Tokens.Colors.Accent);
            Content = box;
            AutomationProperties.SetName(this, words);
            // Keeps `AccessibleFrame` equal to the button's own bounds on every resize.
            SizeChanged += (_, args) => AccessibleFrame = new global::Windows.Foundation.Rect(0, 0, args.NewSize.Width, args.NewSize.Height);
        }
    }

    /// <summary>
    /// Keyboard parity: moving along the row picks the star the key leads to.
    /// </summary>
    void OnStarKey(object sender, KeyRoutedEventArgs args)
    {
        // Keys that `Step` maps to nothing fall through unhandled, so they keep their usual
        // behaviour.
        if (sender is not StarButton star || CallRatingRules.Step(args.Key.ToString()) is not { } step) return;
        args.Handled = true;
        var next = CallRatingRules.Move(star.Number, step);
        // Clears the hover so that a pointer resting over the row does not hide the star the
        // keyboard just chose.
        _hover = null;
        Pick(next, fromKeyboard: true);
        // Pick repaints the row, so focus is moved once that is done.
        DispatcherQueue.TryEnqueue(() => _stars[next - 1].Focus(FocusState.Keyboard));
    }

    void Pick(int next, bool fromKeyboard)
    {
        _picked = next;
        // Any pending close is cancelled after saving, so choosing, for example, 3 shortly after 5
        // keeps the card open and shows the link instead.
        Save(next, pause: fromKeyboard);
        _closeTask?.Cancel();
        _closeTask = null;
        Redraw();
        // Only a five-star pick announces thanks and starts the timed close.
        if (next != 5) return;
        AccessibilityAnnouncer.Announce(this, _l["feedback.rating.thanks"]);
        var task = new CancellationTokenSource();
        _closeTask = task;
        _ = CloseLater(task.Token);
    }

    async Task CloseLater(CancellationToken token)
    {
        // A cancelled delay returns quietly. Otherwise the card reports closing once
        // `FiveStarClose` has passed.
        try { await Task.Delay(CallRatingRules.FiveStarClose, token); }
        catch (TaskCanceledException) { return; }
        _onClose(HoldsFocus);
    }

    /// <summary>
    /// Files the answer. A keyboard pause waits out a second choice before it
    /// is sent, so an arrow held down is one answer and not five; the mouse
    /// files at once. What is kept is the last answer given.
    /// </summary>
    void Save(int stars, bool pause)
    {
        // The token stops only a pause that is still waiting; a request already passed to `Send`
        // is not stopped.
        _saveTask?.Cancel();
        // Only a paused save is queued, so a click clears any earlier queued keyboard answer and
        // `Flush` cannot resend it.
        _queued = pause ? stars : null;
        var task = new CancellationTokenSource();
        _saveTask = task;
        _ = SaveAsync(stars, pause, task.Token);
    }

    async Task SaveAsync(int stars, bool pause, CancellationToken token)
    {
        if (pause)
        {
            try { await Task.Delay(CallRatingRules.SavePause, token); }
            catch (TaskCanceledException) { return; }
            // Cleared before sending so that a later `Flush` does not send the same answer a
            // second time.
            _queued = null;
        }
        await Send(_rating, stars, _api);
    }

    /// <summary>Leaving the card does not take away an answer that was still waiting.</summary>
    void Flush()
    {
        // For example, if an arrow key picks 2 and the card unloads before the pause ends, the
        // delay in `SaveAsync` is cancelled and 2 is sent here at once.
        _closeTask?.Cancel();
        if (_queued is not { } stars) return;
        _saveTask?.Cancel();
        _queued = null;
        _ = Send(_rating, stars, _api);
    }

    void Close()
    {
        // Cancelling first stops the timed close from calling `_onClose` again after Escape or the
        // close button has already done so.
        _closeTask?.Cancel();
        _onClose(HoldsFocus);
    }

    /// <summary>
    /// Failures are written to the log and not thrown, because every caller discards the returned
    /// task.
    /// </summary>
    static async Task Send(PendingCallRating rating, int stars, WorkspacesAPI api)
    {
        try { await api.SaveCallRatingAsync(rating.ClientKey, rating.Body(stars)); }
        catch (Exception error) { Taltenor.Core.App.Log.Call("call rating not saved: " + error.Message); }
    }
}
