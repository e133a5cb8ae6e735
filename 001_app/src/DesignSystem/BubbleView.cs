/*
 * Builds a circular avatar as a custom Panel that stacks four layers. At the back is an aura, then
 * a gradient ring, then a face grid inset one ring width from the edge, and on top a canvas that
 * ignores the pointer and holds badges, status chips, a hand chip, a transient label and a
 * reaction emoji. Each change to state, gradient or dark pinning goes through Apply, which resizes
 * the panel, repaints the aura and ring, retargets the shadow easing and rebuilds or updates each
 * overlay element. The speaking shadow is eased by an IslandTween read against IslandView.Now, and
 * a per-frame render subscription is held only while that tween runs. A custom automation peer
 * exposes the whole bubble as one element with no children, named and bounded by BubbleViewLayout.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Taltenor.App.Windows;
using static Taltenor.Core.DesignSystem.Tokens;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace Taltenor.App.DesignSystem;

/// <summary>The circular avatar: ring, pulse, face and name layer (WebBubbleView).</summary>
public sealed class BubbleView : Panel
{
    private readonly Taltenor.Core.Preferences.Localization _l;
    /// <summary>
    /// Every layout and paint decision reads this state; the State setter skips a new value whose
    /// facts are unchanged.
    /// </summary>
    private BubbleState _state;
    private BubbleGradients.Paint _gradient;
    private FrameworkElement? _content;
    private Grid? _label;
    private TextBlock? _labelText;
    /// <summary>
    /// The label text now on screen; UpdateLabel compares the state's label against it, and
    /// KeepsDark clears it so the label is rebuilt.
    /// </summary>
    private string? _shownLabel;
    /// <summary>
    /// The reaction grid on the overlay; its Tag holds the emoji string, so UpdateReaction can tell
    /// whether it already shows the current reaction.
    /// </summary>
    private FrameworkElement? _reaction;
    private bool _isHovered;
    private bool _keepsDark;
    /// <summary>
    /// True while OnShadowFrame is subscribed to CompositionTarget.Rendering, so StepShadow never
    /// subscribes a second time.
    /// </summary>
    private bool _shadowStepping;

    private readonly BubbleAura _aura = new();
    private readonly CircleShape _ring = new();
    private readonly Grid _face = new();
    /// <summary>
    /// Starts invisible and ignores the pointer, so it takes no pointer events from the bubble;
    /// SetHovered fades it in and out.
    /// </summary>
    private readonly Grid _nameLayer = new() { Opacity = 0, IsHitTestVisible = false };
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// Speech progress from 0 (idle) to 1 (speaking); DrawShadow blends the idle and speaking
    /// shadows by this value.
    /// </summary>
    private readonly IslandTween _speech = new(0);

    /// <summary>
    /// Reports the bubble to UI Automation as one custom control element with no children, so
    /// screen readers see only its description.
    /// </summary>
    private sealed class BubblePeer(BubbleView owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType
            GetAutomationControlTypeCore() =>
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Custom;

        protected override bool IsControlElementCore() => true;

        protected override string? GetNameCore() => owner.Description;

        protected override System.Collections.Generic.IList<AutomationPeer?> GetChildrenCore() => [];

        /// <summary>
        /// The bounds are computed by BubbleBounds.Of from AccessibleFrame, which covers the pulse
        /// and the transient label, with the base rectangle passed along.
        /// </summary>
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore() =>
            BubbleBounds.Of(owner, owner.AccessibleFrame, base.GetBoundingRectangleCore());
    }

    public BubbleView(BubbleState state, BubbleGradients.Paint gradient, FrameworkElement content, Taltenor.Core.Preferences.Localization l)
    {
        _l = l;
        _state = state;
        _gradient = gradient;

        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent); // ensures hit-testing over the whole disc
        // Keeps the face content out of the automation tree; the peer already reports no children.
        AutomationProperties.SetAccessibilityView(_face, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // The order of adding sets the drawing order: aura at the back, then ring, face, and the
        // overlay on top.
        Children.Add(_aura);
        Children.Add(_ring);
        Children.Add(_face);
        Children.Add(_overlay);

        // The Face setter also appends the name layer, so the name always sits above the face
        // content.
        Face = content;

        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        PointerCanceled += (_, _) => SetHovered(false);

        // The first Apply does not animate, so size, paint and shadow start at their final values.
        Apply(animate: false);

        // The shadow is redrawn on every theme change because DrawShadow picks the light or dark
        // colour values.
        AppTheme.Follow(this, () => DrawShadow(IslandView.Now));
    }

    /// <summary>Pins this one bubble to the dark rendering, whatever theme the app follows.</summary>
    public bool KeepsDark
    {
        get => _keepsDark;
        set
        {
            if (_keepsDark == value)
            {
                return;
            }
            _keepsDark = value;
            if (value)
            {
                AppTheme.KeepDark(this);
            }
            // Clearing the shown label forces UpdateLabel to rebuild the pill, because its fill
            // and ink colours go through Paint.
            _shownLabel = null;
            Apply(animate: false);
        }
    }

    // While the bubble is pinned dark, a colour resolves to its dark value.
    private TaltenorColor Paint(TaltenorColor colour) => _keepsDark ? colour.DarkValue : colour;

    /// <summary>The bubble's derived state (hue, size, badges and the rest).</summary>
    public BubbleState State
    {
        get => _state;
        set
        {
            // An unchanged value must not tear down and rebuild the badges.
            if (BubbleState.SameFacts(_state, value))
            {
                return;
            }
            // The aura is told about a speaking change before Apply reconfigures it with the new
            // state.
            var wasSpeaking = _state.IsSpeaking;
            _state = value;
            if (wasSpeaking != value.IsSpeaking)
            {
                _aura.SpeakingChanged();
            }
            Apply(animate: true);
        }
    }

    /// <summary>The colour pair the ring is painted with.</summary>
    public BubbleGradients.Paint Gradient
    {
        get => _gradient;
        set
        {
            // Comparison is by reference, so a new Paint instance with equal colours still
            // repaints.
            if (ReferenceEquals(_gradient, value)) return;
            _gradient = value;
            Apply(animate: false);
        }
    }

    /// <summary>The face content — the initial/emoji, avatar or voice-activity view, set by the caller.</summary>
    public FrameworkElement? Face
    {
        get => _content;
        set
        {
            if (ReferenceEquals(_content, value))
            {
                return;
            }
            // Clearing removes both the old content and the name layer; the name layer is added
            // back last so it stays on top, even when the new content is null.
            _face.Children.Clear();
            _content = value;
            if (value is not null)
            {
                _face.Children.Add(value);
            }
            _face.Children.Add(_nameLayer);
        }
    }

    /// <summary>
    /// Forwarded to the aura; the arrange is invalidated so the next layout pass uses the new
    /// pulse.
    /// </summary>
    public double? PulseOverride
    {
        get => _aura.PulseOverride;
        set
        {
            _aura.PulseOverride = value;
            InvalidateArrange();
        }
    }

    /// <summary>Whether the name layer is shown, as pointer entry would show it.</summary>
    public bool ShowsName
    {
        get => _isHovered;
        set => SetHovered(value);
    }

    private void SetHovered(bool hovering)
    {
        if (_isHovered == hovering)
        {
            return;
        }
        _isHovered = hovering;
        // A bare bubble fades the name to 0 even while hovered; either way the fade takes 0.18.
        WebPaint.AnimateOpacity(_nameLayer, hovering && !_state.IsBare ? 1 : 0, 0.18, null);
    }

    public string Description => BubbleViewLayout.AccessibilityDescription(_state, _l);

    /// <summary>The bubble's accessible frame within the control, the transient label included.</summary>
    public global::Windows.Foundation.Rect AccessibleFrame
    {
        get
        {
            // The frame follows the aura's current pulse and includes the label when one is shown;
            // it is then converted from CGRect to a Windows Rect.
            var frame = BubbleViewLayout.AccessibilityFrame(_state, _aura.CurrentPulse, LabelFrame());
            return new global::Windows.Foundation.Rect(frame.X, frame.Y, frame.Width, frame.Height);
        }
    }

    // The transient label's frame: its measured text width and the label font's line height.
    private CGRect? LabelFrame()
    {
        // There is no frame until a label pill and its text exist and a label string is shown.
        if (_label is null || _labelText is null || _shownLabel is null)
        {
            return null;
        }
        // The line height is the first item of MacLine. The width is the text's ActualWidth, which
        // is 0 until layout has run, so PlaceLabel calls this again on SizeChanged.
        var lineHeight = TaltenorFont.MacLine(MacFace.Display, new BubbleGeometry(_state.Size, _state.Hue).TransientLabelFontSize).Item1;
        return BubbleViewLayout.TransientLabelFrame(_state.Size, _labelText.ActualWidth, lineHeight);
    }

    // The avatar's shadow moving with speech: the shadow's scalars are eased here and the shadow is
    // re-issued each frame while they move, shedding the subscription once they land.
    private void StepShadow(bool animate)
    {
        var target = _state.IsSpeaking ? 1d : 0d;
        // The tween eases only when animating and loaded; otherwise it jumps, as it does for the
        // constructor's first Apply before the control is loaded.
        if (animate && IsLoaded)
        {
            _speech.Retarget(target, IslandView.Now, 0.4, new CubicCurve(0.2, 0.7, 0.3, 1));
        }
        else
        {
            _speech.Set(target);
        }

        DrawShadow(IslandView.Now);

        // The render subscription is added only while the tween is moving; after a jump IsRunning
        // is false and nothing subscribes.
        if (_speech.IsRunning(IslandView.Now) && !_shadowStepping)
        {
            _shadowStepping = true;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnShadowFrame;
        }
    }

    private void OnShadowFrame(object? sender, object? args)
    {
        var now = IslandView.Now;
        // When the tween ends or the control unloads, the value snaps to the target, the flag
        // clears and the handler unsubscribes. This final frame is still drawn so the shadow lands
        // exactly on the target.
        if (!_speech.IsRunning(now) || !IsLoaded)
        {
            _speech.Set(_speech.Target);
            _shadowStepping = false;
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnShadowFrame;
        }
        DrawShadow(now);
    }

    // Blends the idle and speaking shadows: the colour premultiplied by its alpha, the radius and offset linearly.
    private void DrawShadow(double now)
    {
        var t = _speech.Value(now);
        var idle = new BubbleGeometry(_state.Size, _state.Hue) { IsHighlighted = _state.IsHighlighted, IsSpeaking = false };
        var speaking = idle with { IsSpeaking = true };
        var light = AppTheme.IsLight && !_keepsDark;
        var idleColour = Paint(idle.ShadowColourFor(_gradient));
        var speakingColour = Paint(speaking.ShadowColourFor(_gradient));
        var from = idleColour.For(light);
        var to = speakingColour.For(light);
        // Colours are blended premultiplied. Example: idle alpha 0.2 with red 1, speaking alpha
        // 0.6 with red 0, t 0.5. Alpha is 0.4, and red is (0.2 + (0 − 0.2)·0.5)/0.4 = 0.25. A
        // plain lerp would give 0.5, so the more opaque end weighs more.
        var alpha = from.Alpha + (to.Alpha - from.Alpha) * t;
        // When alpha is zero or less, 0 is returned, so the division never runs with a zero
        // divisor.
        double Mix(double x, double y) => alpha <= 0 ? 0 : (x * from.Alpha + (y * to.Alpha - x * from.Alpha) * t) / alpha;
        // At either end the unblended colour is kept whole. In between, a single colour is built
        // from the components already resolved for the current theme, carrying the speaking
        // colour's hex.
        var colour = t <= 0 ? idleColour
            : t >= 1 ? speakingColour
            : new TaltenorColor(Mix(from.Red, to.Red), Mix(from.Green, to.Green), Mix(from.Blue, to.Blue), to.Hex, alpha, null);
        var radius = idle.ShadowRadius + (speaking.ShadowRadius - idle.ShadowRadius) * t;
        var offset = idle.ShadowOffset + (speaking.ShadowOffset - idle.ShadowOffset) * t;
        _ring.ShapeShadow = new ShadowSpec(colour, radius, 0, offset);
    }

    /// <summary>
    /// This is rebuilt from the current state on each read; Apply and ArrangeOverride each take a
    /// fresh copy.
    /// </summary>
    private BubbleGeometry Geometry => new(_state.Size, _state.Hue) { IsHighlighted = _state.IsHighlighted, IsSpeaking = _state.IsSpeaking };

    /// <summary>
    /// Order matters here. BuildBadges keeps the existing label and reaction, and UpdateLabel and
    /// UpdateReaction then replace them, so the label and reaction stay above the badges.
    /// </summary>
    private void Apply(bool animate)
    {
        var s = _state.Size;
        var geo = Geometry;

        Width = s;
        Height = s;

        _aura.Configure(s, _state.Hue, _state.IsHighlighted, _state.IsSpeaking, _gradient);
        _ring.Fill = BubblePaint.Linear(_gradient);
        StepShadow(animate);

        BuildName(geo);
        BuildBadges();
        UpdateLabel(animate);
        UpdateReaction(animate);

        // A bare bubble shows no name.
        if (_state.IsBare && _isHovered)
        {
            _nameLayer.Opacity = 0;
        }

        // This runs after the rebuilds so the newly created children also lose layout rounding.
        Unrounded(this);
        InvalidateArrange();
    }

    // The bubble's sizes need not be whole pixels, so layout rounding is turned off on the element and its whole subtree.
    internal static void Unrounded(DependencyObject element)
    {
        if (element is UIElement ui)
        {
            ui.UseLayoutRounding = false;
        }
        // The recursion descends only into Panel children and a Border's child; elements of other
        // types end it.
        var children = element switch
        {
            Panel panel => panel.Children.Cast<DependencyObject>().ToList(),
            Border { Child: { } child } => [child],
            _ => [],
        };
        foreach (var child in children)
        {
            Unrounded(child);
        }
    }

    private void BuildName(BubbleGeometry geometry)
    {
        // The layer is rebuilt from scratch on every Apply.
        _nameLayer.Children.Clear();

        // radial-gradient(circle closest-side, rgba(0,0,0,0.55), rgba(0,0,0,0.25) 60%, rgba(0,0,0,0) 100%)
        var fill = _state.Size - 2 * geometry.RingWidth;
        var center = new global::Windows.Foundation.Point(fill / 2, fill / 2);
        _nameLayer.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = center,
            GradientOrigin = center,
            RadiusX = _state.Size / 2,
            RadiusY = _state.Size / 2,
            GradientStops =
            {
                new GradientStop { Color = ColorHelper.FromArgb(140, 0, 0, 0), Offset = 0 },
                new GradientStop { Color = ColorHelper.FromArgb(64, 0, 0, 0), Offset = 0.6 },
                new GradientStop { Color = ColorHelper.FromArgb(0, 0, 0, 0), Offset = 1 },
            },
        } });

        var fontSize = BubbleNameText.FontSize(_state.DisplayName, _state.Size);
        var name = WebSurfaces.Text(_state.DisplayName, MacFace.Display, fontSize, new TaltenorColor(1, 1, 1, "#FFFFFF", 1, null), 500, true, 0);
        // clamp -webkit-box, 2
        name.TextAlignment = TextAlignment.Center;
        name.MaxLines = 2;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.VerticalAlignment = VerticalAlignment.Center;
        // Keeps 10 clear of the disc on the left and right so the two-line name stays inside the
        // circle.
        name.Margin = new Thickness(10, 0, 10, 0);

        // text-shadow: 0 1px 2px rgba(0,0,0,0.7)
        _nameLayer.Children.Add(new AlphaMaskShadow(name, new ShadowSpec(new TaltenorColor(0, 0, 0, "#000000", 0.70, null), 2, 0, 1)));
        _nameLayer.Children.Add(name);
    }

    private void BuildBadges()
    {
        // Iterates over a copy because the loop removes children; only the label and reaction
        // survive.
        foreach (var child in _overlay.Children.ToList())
        {
            if (!ReferenceEquals(child, _label) && !ReferenceEquals(child, _reaction))
            {
                _overlay.Children.Remove(child);
            }
        }

        var index = 0;
        // Inserting at a rising index from 0 keeps badges, status chips and the hand chip in
        // order, and keeps them all below the label and reaction.
        void Add(UIElement element) => _overlay.Children.Insert(index++, element);

        foreach (var badge in BubbleViewLayout.Badges(_state))
        {
            Add(ChipCircle(badge));
        }

        var chips = BubbleViewLayout.StatusChips(_state);
        var frames = BubbleViewLayout.StatusChipFrames(_state);
        // frames[i] is the frame for chips[i]; both lists come from the same state.
        for (var i = 0; i < chips.Count; i++)
        {
            Add(StatusChip(chips[i], frames[i]));
        }

        if (BubbleViewLayout.ShowsHand(_state))
        {
            Add(HandChip(BubbleViewLayout.HandChipFrame(_state), Geometry.HandChipFontSize));
        }
    }

    /// <summary>
    /// A plain black drop shadow; it is used for the reaction emoji.
    /// </summary>
    private static ShadowSpec Black(double opacity, double radius, double y) => new(new TaltenorColor(0, 0, 0, "#000000", opacity, null), radius, 0, y);

    /// <summary>The drop shadow behind a chip.</summary>
    private ShadowSpec ChromeDrop(double radius, double y) => new(Paint(Web.TileChromeShadow), radius, 0, y);

    // A badge: its disc, outset by a ring stroked in the stage colour, with the glyph centred in its frame.
    private FrameworkElement ChipCircle(BubbleBadge badge)
    {
        // The ring outsets the disc by 2 on every side. Example: a 20×20 disc at (10,10) gives a
        // 24×24 chip at (8,8).
        var ring = 2d;
        var disc = BubbleViewLayout.BadgeDisc(badge);
        var diameter = disc.Width + 2 * ring;
        var discHeight = disc.Height + 2 * ring;

        var shadow = ChromeDrop(3, 2);
        var chip = new Grid { Width = diameter, Height = discHeight };
        chip.Children.Add(new CircleShape
        {
            Fill = WebPaint.Brush(badge.Background),
            Margin = new Thickness(ring),
            ShapeShadow = shadow,
        });
        var glyphFrame = BubbleViewLayout.BadgeGlyph(badge);
        var glyph = Math.Min(glyphFrame.Width, glyphFrame.Height);
        chip.Children.Add(new IconView(badge.Icon, glyph)
        {
            Token = badge.Foreground,
            GlyphShadow = shadow,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(glyphFrame.X + (glyphFrame.Width - glyph) / 2 - disc.X + ring, glyphFrame.Y + (glyphFrame.Height - glyph) / 2 - disc.Y + ring, 0, 0),
        });

        // The outline is inset by half the ring so the 2-wide stroke lies within the chip. It is
        // painted in the stage colour, dark when the bubble is pinned dark.
        var stroke = XamlShapes.Stroked(new SwatchShape(SwatchShapeKind.Sphere, new CGSize(diameter, discHeight)).InsetOutline(new CGPoint(0, 0), ring / 2), WebPaint.Brush(Paint(BubbleViewLayout.Stage)), ring);
        stroke.Width = diameter;
        stroke.Height = discHeight;
        stroke.IsHitTestVisible = false;
        chip.Children.Add(new AlphaMaskShadow(stroke, shadow));
        chip.Children.Add(stroke);

        Canvas.SetLeft(chip, disc.X - ring);
        Canvas.SetTop(chip, disc.Y - ring);
        return chip;
    }

    // A floating status chip: a capsule on its own ground, with its glyph centred in the glyph frame.
    private FrameworkElement StatusChip(BubbleStatusChip status, CGRect frame)
    {
        var shadow = ChromeDrop(4, 2);
        // The chip is drawn on a pixel-aligned frame; the glyph is placed against the caller's frame.
        var chipFrame = BubbleViewLayout.PixelAligned(frame, 2);
        var glyphFrame = BubbleViewLayout.StatusChipGlyph(status, frame);
        var glyph = Math.Min(glyphFrame.Width, glyphFrame.Height);

        var chip = new Grid { Width = chipFrame.Width, Height = chipFrame.Height };
        chip.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(status.Background), ShapeShadow = shadow });
        chip.Children.Add(new IconView(status.Icon, glyph)
        {
            Token = status.Foreground,
            GlyphShadow = shadow,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(glyphFrame.X + (glyphFrame.Width - glyph) / 2 - chipFrame.X,
                                   glyphFrame.Y + (glyphFrame.Height - glyph) / 2 - chipFrame.Y, 0, 0),
        });
        Canvas.SetLeft(chip, chipFrame.X);
        Canvas.SetTop(chip, chipFrame.Y);
        return chip;
    }

    private FrameworkElement HandChip(CGRect frame, double fontSize)
    {
        // The hand chip is aligned the same way as the status chips before it is sized and placed.
        frame = BubbleViewLayout.PixelAligned(frame, 2);
        // The capsule and the emoji each cast the chip's drop shadow.
        var shadow = ChromeDrop(4, 2);
        var chip = new Grid { Width = frame.Width, Height = frame.Height };
        chip.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(BubbleViewLayout.HandChip), ShapeShadow = shadow });
        var hand = Emoji("✋", fontSize);
        chip.Children.Add(new AlphaMaskShadow(hand, shadow));
        chip.Children.Add(hand);
        Canvas.SetLeft(chip, frame.X);
        Canvas.SetTop(chip, frame.Y);
        return chip;
    }

    /// <summary>
    /// Text scaling is off so the system text size cannot grow the emoji past its chip. Tight line
    /// bounds centre it on the glyph rather than on the full line height.
    /// </summary>
    private static TextBlock Emoji(string text, double fontSize) => new()
    {
        Text = text,
        FontFamily = BubblePaint.EmojiFont,
        FontSize = fontSize,
        IsTextScaleFactorEnabled = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextLineBounds = TextLineBounds.Tight,
    };

    private void UpdateLabel(bool animate)
    {
        var label = _state.TransientLabel;
        // An equal string means nothing to do; this includes both being null.
        if (label == _shownLabel)
        {
            return;
        }

        var fade = animate ? 0.2 : 0;

        // The old pill is detached from the fields at once so LabelFrame and PlaceLabel ignore it;
        // it leaves the overlay in the fade's completion callback.
        if (_label is { } old)
        {
            _label = null;
            _labelText = null;
            WebPaint.AnimateOpacity(old, 0, fade, () => _overlay.Children.Remove(old));
        }

        _shownLabel = label;
        if (label is null)
        {
            return;
        }

        var fontSize = new BubbleGeometry(_state.Size, _state.Hue).TransientLabelFontSize;
        // The capsule reaches out over the padding, so the grid is measured by the text plus its padding.
        var pill = new Grid { Opacity = animate ? 0 : 1, Padding = new Thickness(10, 4, 10, 4) };
        pill.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Paint(BubbleViewLayout.TransientLabelFill)), Margin = new Thickness(-10, -4, -10, -4) });
        var text = WebSurfaces.Text(label, MacFace.Display, fontSize, Paint(BubbleViewLayout.TransientLabelInk), 500, false, 0);
        text.TextTrimming = TextTrimming.None;
        pill.Children.Add(text);
        // The pill and its text are hidden from automation; the label is counted in
        // AccessibleFrame instead.
        AutomationProperties.SetAccessibilityView(pill, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(text, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // Placement waits for SizeChanged because LabelFrame needs the text's measured width; a
        // replaced pill is ignored by PlaceLabel.
        pill.SizeChanged += (_, _) => PlaceLabel(pill);
        _label = pill;
        _labelText = text;
        Unrounded(pill);
        // The label is appended last, so it draws above the badges.
        _overlay.Children.Add(pill);

        if (animate)
        {
            WebPaint.AnimateOpacity(pill, 1, fade, null);
        }
    }

    private void PlaceLabel(Grid label)
    {
        if (LabelFrame() is not { } frame || !ReferenceEquals(label, _label))
        {
            return;
        }
        Canvas.SetLeft(label, frame.X);
        Canvas.SetTop(label, frame.Y);
    }

    private void UpdateReaction(bool animate)
    {
        var show = BubbleViewLayout.ShowsReaction(_state);
        // The reaction already on screen is read from the old grid's Tag.
        var current = (_reaction as Grid)?.Tag as string;
        // The current grid is kept only when a reaction should show and it matches; in any other
        // case the old grid is removed, including when nothing should show.
        if (show && current == _state.Reaction)
        {
            return;
        }

        if (_reaction is { } old)
        {
            _reaction = null;
            // When animating, the old reaction shrinks toward 0.4 while it fades.
            if (animate && old.RenderTransform is ScaleTransform t)
            {
                WebPaint.AnimateScale(t, 0.4, 0.2);
            }
            WebPaint.AnimateOpacity(old, 0, animate ? 0.2 : 0, () => _overlay.Children.Remove(old));
        }

        if (show && _state.Reaction is { } emoji)
        {
            var size = _state.Size;
            // Fades in while its scale settles from 0.4.
            var grid = new Grid { Width = size, Height = size, Tag = emoji, Opacity = animate ? 0 : 1 };
            var reaction = Emoji(emoji, new BubbleGeometry(size, _state.Hue).ReactionFontSize);
            grid.Children.Add(new AlphaMaskShadow(reaction, Black(0.5, 6, 4)));
            grid.Children.Add(reaction);
            // WebBubbleView.reactionElement.style.transform = 'scale(0.4)' then 'scale(1)'.
            var scale = new ScaleTransform { CenterX = size / 2, CenterY = size / 2, ScaleX = animate ? 0.4 : 1, ScaleY = animate ? 0.4 : 1 };
            grid.RenderTransform = scale;
            _reaction = grid;
            Unrounded(grid);
            _overlay.Children.Add(grid);

            if (animate)
            {
                WebPaint.AnimateOpacity(grid, 1, 0.2, null);
                WebPaint.AnimateScale(scale, 1, 0.2);
            }
        }
    }

    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
    {
        var s = _state.Size;
        // The face sits one ring in from the bubble edge, on every side.
        var fill = Math.Max(0, s - 2 * Geometry.RingWidth);
        foreach (UIElement child in Children)
        {
            // The face is measured at the inner fill square; aura, ring and overlay get the full
            // square.
            child.Measure(ReferenceEquals(child, _face) ? new(fill, fill) : new(s, s));
        }
        return new global::Windows.Foundation.Size(s, s);
    }

    protected override global::Windows.Foundation.Size ArrangeOverride(global::Windows.Foundation.Size finalSize)
    {
        var s = _state.Size;
        var ring = Geometry.RingWidth;
        _aura.Arrange(new global::Windows.Foundation.Rect(0, 0, s, s));
        _ring.Arrange(new global::Windows.Foundation.Rect(0, 0, s, s));
        // The face is offset by the ring width and arranged at the same inner square it was
        // measured with.
        _face.Arrange(new global::Windows.Foundation.Rect(ring, ring, Math.Max(0, s - 2 * ring), Math.Max(0, s - 2 * ring)));
        _overlay.Arrange(new global::Windows.Foundation.Rect(0, 0, s, s));
        return new global::Windows.Foundation.Size(s, s);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new BubblePeer(this);
}
