/*
 * Builds the popover a call shows for sending emoji reactions or spoken phrases, with a two-tab
 * picker and a raise-hand toggle along the top. The chosen tab is written to a defaults store
 * under TabKey and read back the next time a popover is built. Redraw rebuilds the picker, the
 * labels and the body, and is re-run through LocalizationEnvironment.Follow; BuildBody only swaps
 * the single child of the body grid. An emoji click closes the popover before sending the
 * reaction. A phrase click marks that phrase as playing, rebuilds the grid, awaits the speech,
 * then clears the mark and rebuilds again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>
/// The reactions popover.
/// </summary>
internal sealed class ReactionsPopover : GroupPanel
{
    /// <summary>
    /// Stored as the strings "reactions" and "phrases" under TabKey.
    /// </summary>
    public enum Tab { Reactions, Phrases }

    /// <summary>
    /// Index order is the left-to-right order in ReactionsRow; the heart carries U+FE0F so it asks
    /// for emoji presentation rather than text presentation.
    /// </summary>
    public static readonly IReadOnlyList<string> Reactions =
        ["👍", "👏", "🎉", "❤\uFE0F", "🔥", "😂", "🙌"];

    /// <summary>
    /// A stored value of "phrases" opens the Phrases tab; any other value, or none at all, opens
    /// Reactions.
    /// </summary>
    public const string TabKey = "reactionsTab";

    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly Action _onClose;
    /// <summary>
    /// Either the store passed as tabStore or the shared default store; tab reads and writes both
    /// go through it.
    /// </summary>
    private readonly TaltenorDefaults _store;

    /// <summary>
    /// Stacks _top above _body.
    /// </summary>
    private readonly StackPanel _column = new() { Spacing = 8, Padding = new Thickness(8) };
    /// <summary>
    /// Always holds exactly one child, because BuildBody clears it before adding.
    /// </summary>
    private readonly Grid _body = new();
    /// <summary>
    /// Column 0 holds the picker, which Redraw replaces; column 1 holds the hand toggle for the
    /// popover's lifetime.
    /// </summary>
    private readonly Grid _top = new() { ColumnSpacing = 6 };
    private readonly HandToggle _hand;
    private Tab _tab;
    /// <summary>
    /// The phrase being spoken, or null; while it is set, Say ignores clicks and every other phrase
    /// button is built disabled.
    /// </summary>
    private Phrase? _playing;

    public ReactionsPopover(
        CallSession session,
        Localization l,
        Action onClose,
        TaltenorDefaults? tabStore = null,
        bool showsHandFocus = false)
        : base(false)
    {
        _session = session;
        _l = l;
        _onClose = onClose;
        _store = tabStore ?? Taltenor.Core.App.SharedDefaults.Store;
        _tab = _store.GetString(TabKey) == "phrases" ? Tab.Phrases : Tab.Reactions;
        Width = 344;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // `.background (.regularMaterial, in: shape(radius:20)).shadow(.black.opacity(0.35), radius: 16, y: 8)`
        // `.overlay(shape.stroke(.primary.opacity(0.08), lineWidth: 0.5))`
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Fill = WebPaint.Brush(Web.BgSurface),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.35), 16, 0, 8),
        });
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Stroke = WebPaint.Brush(Web.Hairline(0.08)),
            StrokeThickness = 0.5,
        });

        _top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _hand = new HandToggle(showsHandFocus) { VerticalAlignment = VerticalAlignment.Center };
        // Flips the session's current value, not the button's own state; the toggle repaints only
        // when the session reports the change through OnSessionChanged.
        _hand.Click += (_, _) => _ = session.SetHandRaisedAsync(!session.IsHandRaised);
        Grid.SetColumn(_hand, 1);
        _top.Children.Add(_hand);

        _column.Children.Add(_top);
        _column.Children.Add(_body);
        Children.Add(_column);

        // `.onKeyPress(.escape) { close(); return .handled }`
        KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape)
            {
                return;
            }
            // Marking the key handled stops it routing further once the popover has closed.
            args.Handled = true;
            _onClose();
        };

        // Subscribing only while loaded means the session's event does not hold a reference to a
        // popover that has left the tree, and a detached popover gets no updates.
        Loaded += (_, _) => _session.PropertyChanged += OnSessionChanged;
        Unloaded += (_, _) => _session.PropertyChanged -= OnSessionChanged;

        // Builds the picker and the first body, and sets the first labels.
        Redraw();
        // This popover's tooltip and accessible names track preferred language.
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs args)
    {
        // All other session property changes are ignored here.
        if (args.PropertyName == nameof(CallSession.IsHandRaised))
        {
            _hand.IsRaised = _session.IsHandRaised;
        }
    }

    private void Redraw()
    {
        Label = _l["room.controls.react"];

        // The hand toggle is always present, so a second child means a picker from an earlier
        // Redraw sits at index 0 and must go before the new one is inserted; on the first call
        // nothing is removed.
        if (_top.Children.Count > 1)
        {
            _top.Children.RemoveAt(0);
        }

        // Built with the current _tab, so the selection survives a language redraw.
        var picker = new WebSegmentedControl<Tab>(
            [
                (Tab.Reactions, _l["room.reactions.tabReactions"]),
                (Tab.Phrases, _l["room.reactions.tabPhrases"]),
            ],
            _tab,
            _l["room.controls.react"],
            true)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Changing the tab persists it and rebuilds only the body; the picker itself stays.
        picker.SelectionChanged += next =>
        {
            _tab = next;
            _store.Set(TabKey, next == Tab.Phrases ? "phrases" : "reactions");
            BuildBody();
        };
        _top.Children.Insert(0, picker);

        // `.help` / `.accessibilityLabel` on the raise-hand toggle
        _hand.Label = _l["room.controls.raiseHand"];
        // Resynced here because the session may have changed while no handler was attached.
        _hand.IsRaised = _session.IsHandRaised;
        BuildBody();
    }

    private void BuildBody()
    {
        _body.Children.Clear();
        _body.Children.Add(_tab == Tab.Reactions ? ReactionsRow() : PhrasesGrid());
    }

    // `HStack(spacing: 2) { ForEach { Text($0).frame(40, 40).contentShape(Rectangle()) } }.padding(.horizontal, 4)`
    private Grid ReactionsRow()
    {
        var row = new Grid { Margin = new Thickness(4, 0, 4, 0) };
        // Emoji sit in the even columns and star-sized spacers of at least 2 in the odd ones;
        // seven emoji give 13 columns, with emoji i in column 2i, so index 3 lands in column 6.
        // The spacers share out the leftover width equally.
        for (var i = 0; i < Reactions.Count; i++)
        {
            if (i > 0)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                    MinWidth = 2,
                });
            }
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var emoji = Reactions[i];
            var button = new EmojiButton(emoji);
            button.Click += (_, _) =>
            {
                // `onClose(); Task { await session.react(emoji) }`
                _onClose();
                // The popover closes first; the reaction task is not awaited and its result is
                // dropped.
                _ = _session.ReactAsync(emoji);
            };
            Grid.SetColumn(button, i * 2);
            row.Children.Add(button);
        }
        return row;
    }

    private GroupPanel PhrasesGrid()
    {
        // Titles come from a Localization in the voice's language, not from _l, so each label
        // matches what will be spoken; the gender picks the label key.
        var (language, gender) = _session.PhraseVoice();
        var loaded = new Localization(language);
        var grid = new GroupPanel(true) { ColumnSpacing = 6, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var phrases = PhraseExtensions.AllCases;
        for (var i = 0; i < phrases.Count; i++)
        {
            // Two phrases per row: phrase i goes to row i / 2 and column i % 2, so with five
            // phrases there are three rows and the fifth sits alone in row 2, column 0.
            if (i % 2 == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var phrase = phrases[i];
            var title = loaded[phrase.LabelKey(gender)];
            // When idle, both flags are false for every button; while a phrase plays, that button
            // is playing and every other one is held.
            var button = new PhraseButton(
                title,
                language.RawValue(),
                isPlaying: _playing == phrase,
                isHeld: _playing is not null && _playing != phrase);
            button.Click += (_, _) => Say(phrase);
            Grid.SetColumn(button, i % 2);
            Grid.SetRow(button, i / 2);
            grid.Children.Add(button);
        }
        return grid;
    }

    private async void Say(Phrase phrase)
    {
        // A second click during playback is dropped, not queued.
        if (_playing is not null)
        {
            return;
        }
        _playing = phrase;
        // Rebuilt before the await so the playing and held states show while speech runs, and
        // rebuilt again once it completes.
        BuildBody();

        await _session.SayPhraseAsync(phrase);
        _playing = null;
        BuildBody();
    }

    // MARK: - Controls

    /// <summary>
    /// The raise-hand affordance. Follows the in-room control shape, with the raised-hand lilac fill.
    /// </summary>
    private sealed class HandToggle : PlainButton
    {
        /// <summary>
        /// Width and height of the circular toggle.
        /// </summary>
        private const double Size = 36;

        private bool _raised;
        private readonly CircleShape _fill = new();
        /// <summary>
        /// Shown only while the hand is raised.
        /// </summary>
        private readonly CircleShape _ring = new() { StrokeThickness = 1.5, Stroke = WebPaint.Brush(Colors.Accent) };
        private readonly IconView _icon = new(TaltenorIcon.Hand, 18);

        public HandToggle(bool showsFocus)
        {
            Width = Size;
            Height = Size;

            var face = new Grid();
            face.Children.Add(_fill);
            face.Children.Add(_ring);
            _icon.HorizontalAlignment = HorizontalAlignment.Center;
            _icon.VerticalAlignment = VerticalAlignment.Center;
            face.Children.Add(_icon);
            var focusRing = new CircleShape();
            face.Children.Add(focusRing);
            // The focus helper is constructed for its effect on this toggle and the shape; no
            // reference to it is kept.
            _ = new FocusRing(this, focusRing, 18, Colors.Accent);

            // A ring 4 larger than the face on every side; once added, nothing hides it.
            if (showsFocus)
            {
                // `.focusEffectDisabled().focused($phraseFocused, equals: .hand)`
                face.Children.Add(new CircleShape
                {
                    Margin = new Thickness(-4),
                    StrokeThickness = 2,
                    Stroke = WebPaint.Brush(Colors.Accent),
                });
            }
            Content = face;
            Paint();
        }

        /// <summary>
        /// Write-only: one string serves as both the accessible name and the tooltip.
        /// </summary>
        public string Label
        {
            set
            {
                AutomationProperties.SetName(this, value);
                ToolTipService.SetToolTip(this, value);
            }
        }

        public bool IsRaised
        {
            get => _raised;
            set
            {
                _raised = value;
                Paint();
            }
        }

        /// <summary>
        /// Hover and press changes reach the face only through this repaint.
        /// </summary>
        protected override void OnStateChanged(bool animate) => Paint();

        /// <summary>
        /// Raised gives the accent tint, the visible ring and full ink; lowered gives the hover
        /// fill only while hovered, otherwise a transparent fill, with the ring hidden and a
        /// subtler icon.
        /// </summary>
        private void Paint()
        {
            _fill.Fill = WebPaint.Brush(
                _raised ? Colors.AccentTint.Selected.OnLight(Light.Accent.WithAlpha(0.044))
                    : IsHovered ? Web.BgHover : Web.BgHover.Opacity(0));
            _ring.Visibility = _raised ? Visibility.Visible : Visibility.Collapsed;
            _icon.Token = _raised ? Web.Ink : Web.InkSubtle;
        }

        // The toggle reads as a selected toggle to its assistive-technology user; the built-in
        // button peer only reports a pressed button.
        protected override AutomationPeer OnCreateAutomationPeer() => new HandPeer(this);

        /// <summary>
        /// IsSelected mirrors IsRaised. The selection methods do nothing, so assistive technology
        /// can read the state but not change it; raising still goes through the button's click.
        /// </summary>
        private sealed class HandPeer(HandToggle owner) : ButtonAutomationPeer(owner), ISelectionItemProvider
        {
            public bool IsSelected => owner.IsRaised;
            public IRawElementProviderSimple? SelectionContainer => null;
            public void AddToSelection() { }
            public void RemoveFromSelection() { }
            public void Select() { }

            /// <summary>
            /// Unlike PhrasePeer, this offers the selection pattern whether or not the hand is
            /// raised.
            /// </summary>
            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
        }
    }

    private sealed class EmojiButton : PlainButton
    {
        private readonly ContinuousRectangle _fill = new() { Radius = 14 };

        public EmojiButton(string emoji)
        {
            Width = 40;
            Height = 40;

            var face = new Grid();
            face.Children.Add(_fill);
            var label = new TextBlock
            {
                Text = emoji,
                // `Font.system(size: 22)`
                FontFamily = new FontFamily("Segoe UI Emoji"),
                FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsTextScaleFactorEnabled = false,
            };
            // The button already reads the emoji for itself.
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            face.Children.Add(label);
            var focusRing = new ContinuousRectangle();
            face.Children.Add(focusRing);
            _ = new FocusRing(this, focusRing, 14, Colors.Accent);
            Content = face;

            // `.accessibilityLabel(emoji)`
            AutomationProperties.SetName(this, emoji);
            // A 26-point square centred in the 40-point button: (40 - 26) / 2 = 7 on each side.
            AccessibleFrame = new global::Windows.Foundation.Rect(7, 7, 26, 26);
            Paint();
        }

        protected override void OnStateChanged(bool animate) => Paint();

        /// <summary>
        /// Only hover changes the fill; the button has no selected state.
        /// </summary>
        private void Paint() =>
            _fill.Fill = WebPaint.Brush(IsHovered ? Web.BgHover : Web.BgHover.Opacity(0));
    }

    private sealed class PhraseButton : PlainButton
    {
        /// <summary>
        /// Shared tint for the playing outline and fill.
        /// </summary>
        private static TaltenorColor Playing =>
            Colors.Accent.OnLight(Colors.Accent.DarkValue);

        private readonly ContinuousRectangle _fill = new() { Radius = 14 };
        /// <summary>
        /// Fixed at construction; a change in playback rebuilds the whole grid, not this button.
        /// </summary>
        private readonly bool _isPlaying;
        private readonly bool _isHeld;

        public PhraseButton(string title, string language, bool isPlaying, bool isHeld)
        {
            _isPlaying = isPlaying;
            _isHeld = isHeld;

            Height = 40;
            // `.frame(maxWidth: .infinity)` in the two-column grid.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;

            // The playing indicator sits beside the title rather than replacing it, so the
            // button's size doesn't change while a phrase plays.
            var face = new Grid();
            face.Children.Add(_fill);
            if (isPlaying)
            {
                face.Children.Add(new ContinuousRectangle
                {
                    Radius = 14,
                    StrokeThickness = 1,
                    Stroke = WebPaint.Brush(Playing.Opacity(0.55)),
                });
            }

            // `HStack(spacing: 8)` padded `.horizontal: 12`; the indicator holds a 14 pt minWidth.
            var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 0, 12, 0) };
            // The indicator column is sized to its content but never narrower than 14; the title
            // takes the rest.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 14 });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Bars while playing, a play glyph otherwise.
            FrameworkElement indicator = isPlaying ? PlayingBars() : IconView.Create(TaltenorIcon.Play, 11, Web.InkMuted);
            indicator.HorizontalAlignment = HorizontalAlignment.Center;
            indicator.VerticalAlignment = VerticalAlignment.Center;
            // The button's own label is the whole point of reading it.
            AutomationProperties.SetAccessibilityView(indicator, AccessibilityView.Raw);
            row.Children.Add(indicator);

            var text = WebSurfaces.Text(title, MacFace.Ui, 14, Web.Ink, weight: 400);
            // Long titles are cut with an ellipsis so the button keeps its 40-point height.
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.VerticalAlignment = VerticalAlignment.Center;
            // Both the text and the button carry the voice's language, which may differ from the
            // interface language.
            text.Language = language;
            // The button reads its own label.
            AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            face.Children.Add(row);

            var focusRing = new ContinuousRectangle();
            face.Children.Add(focusRing);
            _ = new FocusRing(this, focusRing, 14, Colors.Accent);
            Content = face;

            // `.accessibilityLabel(Text(verbatim: title)).accessibilityAddTraits(isPlaying ? .isSelected : []).disabled(isHeld || isPlaying)`
            AutomationProperties.SetName(this, title);
            Language = language;
            // Held buttons are disabled and dimmed to half opacity; the playing button is disabled
            // but stays at full opacity.
            IsEnabled = !(isHeld || isPlaying);
            Opacity = isHeld ? 0.5 : 1;
            Paint();
        }

        protected override void OnStateChanged(bool animate) => Paint();

        /// <summary>
        /// Hover shows only on buttons that are not held; otherwise the fill is the elevated
        /// background.
        /// </summary>
        private void Paint() =>
            _fill.Fill = WebPaint.Brush(_isPlaying ? Playing.Opacity(0.16, 0.056) :
                (IsHovered && !_isHeld ? Web.BgHover : Web.BgElevated));

        protected override AutomationPeer OnCreateAutomationPeer() => new PhrasePeer(this);

        private static StackPanel PlayingBars()
        {
            var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            // Four bars 3 wide with spacing 2 measure 4 × 3 + 3 × 2 = 18, so the Auto column grows
            // past its 14 minimum while playing.
            foreach (var height in new double[] { 5, 10, 14, 8 })
            {
                bars.Children.Add(new CapsuleShape
                {
                    Width = 3,
                    Height = height,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = WebPaint.Brush(Colors.DeepIndigo.Base.OnLight(Colors.Accent.DarkValue)),
                });
            }
            return bars;
        }

        /// <summary>
        /// Unlike the hand toggle, this offers the selection pattern only while its phrase is
        /// playing; otherwise it reads as a plain button.
        /// </summary>
        private sealed class PhrasePeer(PhraseButton owner) : ButtonAutomationPeer(owner), ISelectionItemProvider
        {
            public bool IsSelected => owner._isPlaying;
            public IRawElementProviderSimple? SelectionContainer => null;
            public void AddToSelection() { }
            public void RemoveFromSelection() { }
            public void Select() { }

            // The playing button reads as a selected item.
            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.SelectionItem && owner._isPlaying
                    ? this : base.GetPatternCore(patternInterface);
        }
    }
}
