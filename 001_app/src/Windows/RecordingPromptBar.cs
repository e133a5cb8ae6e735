/*
 * Shows a capsule bar for the call's recording prompt: a message, a primary action, a dismiss
 * button and a countdown ring. For the Auto prompt it draws a dark red capsule with white content;
 * otherwise it draws a light capsule. A dispatcher timer redraws the ring about 30 times a second
 * from the session's prompt clock. Pointer and focus each place a separate hold on the prompt
 * through the session, and both are released on unload. The buttons call back into the session,
 * and Redraw re-runs on language changes to refresh the texts and automation names.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using static Taltenor.Core.DesignSystem.Tokens;
using static Taltenor.Core.DesignSystem.Web;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Size = Windows.Foundation.Size;

namespace Taltenor.App.Windows;

/// <summary>
/// The recording prompt capsule: its message, the primary action, a dismiss button,
/// and the countdown ring around its dot.
/// </summary>
sealed class RecordingPromptBar : GroupPanel
{
    // The buttons sit on the red capsule, and Colors.White is the LIGHT white — on
    // the dark scheme's red-900 it reads a pale pink that misses every contrast
    // target (11.73, 2.60). Deriving by appearance keeps Off-on (white-on-white)
    // and On-on (white, opacity 0.14) and the manual-record red intact.
    // Mirrors PasswordStrengthMeter.VariantInk.
    static TaltenorColor OnRed(double opacity) => InkAlpha(opacity).OnLight(White(opacity));

    /// <summary>The dot's countdown: a full circle, wound back by the
    /// fraction of the window gone.</summary>
    sealed class PromptRing : Grid
    {
        readonly Path _arc;
        readonly double _diameter;
        /// <summary>
        /// Starts at -1, outside the clamped 0..1 range, so the first Fraction set always builds
        /// geometry.
        /// </summary>
        double _fraction = -1;

        public PromptRing(double size, bool isAuto)
        {
            Width = Height = size;
            // Leaves room for the 2px stroke centred on the circle: size 20 gives radius 9 around
            // centre 10, so the stroke's outer edge reaches exactly 10.
            _diameter = size - 2;
            IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            // The Auto arc is white on the dark bar; the mockup has it red on light.
            var arc = isAuto ? Colors.White : Web.DangerText;
            var track = isAuto ? Colors.White : Colors.Danger;
            // The track ring uses the full size; an ellipse's stroke is drawn inside its bounds,
            // so its centreline matches the arc's radius.
            Children.Add(new Ellipse
            {
                Width = _diameter + 2, Height = _diameter + 2, StrokeThickness = 2,
                Stroke = WebPaint.Brush(isAuto ? RecordingPromptBar.OnRed(0.3) : Colors.Danger.Opacity(0.22)),
                Margin = new Thickness(0),
            });
            _arc = new Path { StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, Stroke = WebPaint.Brush(arc) };
            Children.Add(new Canvas { Width = size, Height = size, Children = { _arc } });
            // Small 6px dot centred inside the ring.
            Children.Add(new CircleShape { Width = 6, Height = 6, Fill = WebPaint.Brush(track),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center });
        }

        public double Fraction
        {
            set
            {
                // Changes under 0.0005 are ignored, so timer ticks that barely move the clock do
                // not rebuild the path geometry.
                var f = Math.Clamp(value, 0, 1);
                if (Math.Abs(f - _fraction) < 0.0005) return;
                _fraction = f;
                _arc.Data = Arc(Width / 2, _diameter / 2, f);
            }
        }

        static Geometry? Arc(double centre, double radius, double fraction)
        {
            // Null data leaves the arc empty, so only the faint track shows.
            if (fraction <= 0) return null;
            var path = new PathGeometry();
            // A single arc segment whose end equals its start draws nothing, so a near-full
            // fraction is drawn as a closed circle made of two half arcs.
            if (fraction >= 0.9999) { path.Figures.Add(Circle(centre, radius)); return path; }
            // The angle is measured from the top, going clockwise: fraction 0.25 gives end 0, so
            // the arc ends at (centre + radius, centre), the rightmost point.
            var end = -Math.PI / 2 + fraction * 2 * Math.PI;
            path.Figures.Add(new PathFigure
            {
                StartPoint = new Point(centre, centre - radius),
                Segments =
                {
                    new ArcSegment
                    {
                        Point = new Point(centre + radius * Math.Cos(end), centre + radius * Math.Sin(end)),
                        Size = new Size(radius, radius),
                        IsLargeArc = fraction > 0.5,
                        SweepDirection = SweepDirection.Clockwise,
                    },
                },
            });
            return path;
        }

        static PathFigure Circle(double centre, double radius) => new()
        {
            StartPoint = new Point(centre, centre - radius),
            IsClosed = true,
            Segments =
            {
                new ArcSegment { Point = new Point(centre, centre + radius),
                    Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise },
                new ArcSegment { Point = new Point(centre, centre - radius),
                    Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise },
            },
        };
    }

    readonly CallSession _session;
    readonly Localization _l;
    readonly RecordingPrompt _prompt;
    readonly bool _compact;
    /// <summary>
    /// Prefix for the two hold keys passed to the session, suffixed ".pointer" and ".focus".
    /// </summary>
    readonly string _holder;
    readonly Action _onDialogRaised;
    readonly PromptRing _ring;
    readonly TextBlock _label;
    readonly TextBlock _primaryText;
    readonly PlainButton _primary = new();
    readonly PlainButton _close = new();
    DispatcherQueueTimer? _timer;
    /// <summary>
    /// Tracks pointer and focus holds separately, so the session sees one hold and one release per
    /// source.
    /// </summary>
    bool _pointerHeld;
    bool _focusHeld;

    public RecordingPromptBar(CallSession session, Localization l, RecordingPrompt prompt,
        bool compact, string holder, Action onDialogRaised) : base(false)
    {
        _session = session;
        _l = l;
        _prompt = prompt;
        _compact = compact;
        _holder = holder;
        _onDialogRaised = onDialogRaised;
        // The Auto prompt gets the red, white-text look; Ask gets the light capsule with the
        // Recording-coloured action.
        var isOff = prompt == RecordingPrompt.Auto;

        Height = 44;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;

        // First capsule carries the fill and shadow, and the second draws the hairline edge on
        // top.
        Children.Add(new CapsuleShape
        {
            Fill = WebPaint.Brush(isOff
                ? Web.RecordingFill(0.92, false)
                : Web.RoomCard.OnLight(Tokens.Colors.Ivory).Opacity(0.9, 0.96)),
            ShapeShadow = new ShadowSpec(isOff ? GlassPill.Black(0.35) : Web.Shadow(0.35), 10, 0, 6),
        });
        Children.Add(new CapsuleShape
        {
            Stroke = WebPaint.Brush(isOff ? OnRed(0.12) : Web.Hairline(0.12)),
            StrokeThickness = 1,
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = compact ? 8 : 10,
            Padding = new Thickness(compact ? 8 : 9, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _ring = new PromptRing(compact ? 18 : 20, isOff) { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(_ring);
        _label = WebSurfaces.Text("", MacFace.Ui, compact ? 12 : 13,
            isOff ? Colors.White : Colors.White.OnLight(Light.Text.Primary), 500);
        _label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_label);

        var action = new Grid { Height = 28 };
        action.Children.Add(new CapsuleShape
        {
            Fill = WebPaint.Brush(isOff ? OnRed(0.14) : Colors.Recording),
        });
        if (isOff) action.Children.Add(new CapsuleShape
        {
            Stroke = WebPaint.Brush(OnRed(0.18)), StrokeThickness = 1,
        });
        // Text and automation name are set in Redraw, not here.
        _primaryText = WebSurfaces.Text("", MacFace.Ui, 12, Colors.White, 600);
        _primaryText.Margin = new Thickness(12, 0, 12, 0);
        _primaryText.VerticalAlignment = VerticalAlignment.Center;
        // The text is hidden from automation because the button itself carries the action as its
        // name.
        AutomationProperties.SetAccessibilityView(_primaryText, AccessibilityView.Raw);
        action.Children.Add(_primaryText);
        // Empty capsule used as the primary button's focus-ring shape, layered over the label.
        var actionRing = new CapsuleShape();
        action.Children.Add(actionRing);
        _ = new FocusRing(_primary, actionRing, 0, Colors.Accent);
        _primary.Content = action;
        _primary.VerticalAlignment = VerticalAlignment.Center;
        _primary.Click += (_, _) => Primary();
        row.Children.Add(_primary);

        var close = new Grid { Width = 28, Height = 28 };
        var closeIcon = IconView.Create(TaltenorIcon.Close,
            compact ? 10 : 11, isOff ? Colors.White : Colors.Text.Secondary);
        closeIcon.HorizontalAlignment = HorizontalAlignment.Center;
        closeIcon.VerticalAlignment = VerticalAlignment.Center;
        close.Children.Add(closeIcon);
        var closeRing = new CircleShape();
        close.Children.Add(closeRing);
        _ = new FocusRing(_close, closeRing, 14, Colors.Accent);
        _close.Content = close;
        _close.VerticalAlignment = VerticalAlignment.Center;
        // The close button's automation id comes from the icon name.
        AutomationProperties.SetAutomationId(_close, TaltenorIcons.Name(TaltenorIcon.Close));
        // Dismissal goes straight to the session, with no dialog callback.
        _close.Click += (_, _) => _session.DismissRecordingPrompt();
        row.Children.Add(_close);

        Children.Add(row);

        PointerEntered += (_, _) => Hold(true, true);
        PointerExited += (_, _) => Hold(true, false);
        GotFocus += (_, _) => Hold(false, true);
        // Focus moving within the bar keeps the hold, which is released only when neither button
        // still has focus.
        LostFocus += (_, _) =>
        {
            if (_primary.FocusState == FocusState.Unfocused && _close.FocusState == FocusState.Unfocused) Hold(false, false);
        };
        Loaded += (_, _) => Start();
        // Stops the timer and clears it so a later Loaded can restart it, and drops both holds so
        // an unloaded bar does not keep the prompt paused.
        Unloaded += (_, _) => { _timer?.Stop(); _timer = null; Hold(true, false); Hold(false, false); };

        Redraw();
        // Draws the ring once before loading so it does not appear empty until the first timer
        // tick.
        Tick();
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    void Hold(bool pointer, bool held)
    {
        // Repeated enter or exit events for the same source are ignored, so holds and releases
        // stay paired.
        if (pointer ? _pointerHeld == held : _focusHeld == held) return;
        if (pointer) _pointerHeld = held; else _focusHeld = held;
        _session.HoldRecordingPrompt(held, _holder + (pointer ? ".pointer" : ".focus"));
    }

    void Start()
    {
        // A second Loaded event does not start a second timer.
        if (_timer != null) return;
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1.0 / 30);
        // Once the bar leaves the visual tree (XamlRoot null), the timer stops itself instead of
        // ticking.
        _timer.Tick += (_, _) => { if (XamlRoot == null) _timer?.Stop(); else Tick(); };
        _timer.Start();
    }

    /// <summary>
    /// With no prompt clock the ring is drawn full (fraction 1).
    /// </summary>
    void Tick() => _ring.Fraction = _session.RecordingPromptClock?.Fraction(DateTimeOffset.Now) ?? 1;

    void Redraw()
    {
        var isOff = _prompt == RecordingPrompt.Auto;
        // Ask uses the prompt texts; otherwise the auto-notice texts are used. Compact bars take
        // the short keys, except for the turn-off action, which has one key.
        _label.Text = _prompt == RecordingPrompt.Ask
            ? _l[_compact ? "room.recording.prompt.askShort" : "room.recording.prompt.ask"]
            : _l[_compact ? "room.recording.auto.noticeShort" : "room.recording.auto.notice"];
        var action = _prompt == RecordingPrompt.Ask
            ? _l[_compact ? "room.recording.prompt.startShort" : "room.recording.prompt.start"]
            : _l["room.recording.auto.turnOff"];
        _primaryText.Text = action;
        AutomationProperties.SetName(_primary, action);
        // The auto notice is the permanent non-official-recording notice's controller:
        // dismissing it closes the pill for the session (the banner stays); the record
        // prompt just keeps declining.
        var closeName = isOff ? _l["room.recording.auto.close"] : _l["room.recording.prompt.notNow"];
        AutomationProperties.SetName(_close, closeName);
        ToolTipService.SetToolTip(_close, closeName);
    }

    /// <summary>
    /// The session returns whether it raised a dialog, and only then does the owner's callback run.
    /// </summary>
    async void Primary()
    {
        var raised = _prompt == RecordingPrompt.Auto
            ? await _session.TurnOffRecordingFromPromptAsync()
            : await _session.StartRecordingFromPromptAsync();
        if (raised) _onDialogRaised?.Invoke();
    }
}
