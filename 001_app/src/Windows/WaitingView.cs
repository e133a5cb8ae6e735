/*
 * Builds the waiting screen for a guest who has knocked on a locked room. Redraw clears one
 * centred column and refills it from the WaitingInputs: the lock badge, the room title and
 * occupant count, the guest bubble, the status for the current knock answer, an optional
 * knock-again button and the control pill. The constructor copies the microphone and camera flags
 * into fields and draws once. It then hands Redraw to LocalizationEnvironment.Follow. The control
 * buttons flip those fields and then call the matching input callbacks, so a later Redraw rebuilds
 * the buttons from the view's own flags rather than from the inputs.
 */
using System;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
namespace Taltenor.App.Windows;

/// <summary>The waiting step: the room's identity, the guest's bubble and the knock's fate.</summary>
internal sealed class WaitingView : Grid
{
    /// <summary>
    /// Serves as the width and height of the halo grid, the bubble fallback, the geometry and the
    /// ring shape.
    /// </summary>
    public const double BubbleSize = 196;

    private readonly Localization _l;
    private readonly WaitingInputs _inputs;
    /// <summary>
    /// Read from the inputs only in the constructor; after that, only the mic click handler changes
    /// it. A Redraw therefore keeps the toggled state.
    /// </summary>
    private bool _microphoneOn;
    private bool _cameraOn;
    /// <summary>
    /// This is the grid's only child. Redraw empties and refills it on every call.
    /// </summary>
    private readonly StackPanel _column = new()
    {
        Spacing = 28,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public WaitingView(Localization l, WaitingInputs inputs)
    {
        _l = l;
        _inputs = inputs;
        _microphoneOn = inputs.IsMicrophoneEnabled;
        _cameraOn = inputs.IsCameraEnabled;
        Background = WebPaint.Brush(Colors.Bg);
        Padding = new Thickness(40);
        Children.Add(_column);
        // Draws once before Follow is registered, so the view has content even before any Follow
        // callback runs.
        Redraw();

        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ViewAutomationPeer(this, null);

    private void Redraw()
    {
        var l = _l;
        var answer = _inputs.Answer;
        // Clearing drops every old element, including the knock-again button and its Pressed
        // subscription. Each redraw creates fresh elements and attaches fresh handlers.
        _column.Children.Clear();
        _column.Children.Add(LockBadge());
        var identity = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        var roomName = _inputs.RoomName;
        // A null or empty room name falls back to the localized generic room title.
        var title = WebSurfaces.Text(
            roomName is { Length: > 0 } name ? name : l["macApp.menu.theRoom"],
            MacFace.Display, 40, Colors.Text.Primary, 600);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        identity.Children.Add(title);
        var count = WebSurfaces.Text(
            l.FormatCount("room.waiting.inCall", _inputs.OccupantCount),
            MacFace.Ui, 15, Colors.Text.Secondary);
        count.HorizontalAlignment = HorizontalAlignment.Center;
        identity.Children.Add(count);
        _column.Children.Add(identity);
        _column.Children.Add(Bubble());
        _column.Children.Add(Status(answer));
        // Only the Unanswered state adds a retry button. The other states go straight to the
        // controls.
        if (answer == CallSession.KnockAnswer.Unanswered)
        {
            // Unanswered offers to knock again.
            var again = new WebButton { Variant = WebButtonVariant.Secondary, Title = l["room.waiting.knockAgain"] };
            again.Pressed += _inputs.OnKnockAgain;
            var wrap = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            wrap.Children.Add(again);
            _column.Children.Add(wrap);
        }

        _column.Children.Add(Controls());
    }

    private FrameworkElement LockBadge()
    {
        var wrap = new Grid { Height = 30, HorizontalAlignment = HorizontalAlignment.Center };
        wrap.Children.Add(new ContinuousRectangle
        {
            Radius = 10,
            Fill = WebPaint.Brush(Colors.Warning.Opacity(0.14, 0.07)),
        });
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // The lock glyph is hidden from accessibility as raw content, so only the "locked" text is
        // announced.
        var glyph = new IconView(TaltenorIcon.Lock, 15) { Token = Web.WarningText, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        content.Children.Add(glyph);
        var text = WebSurfaces.Text(_l["room.waiting.locked"], MacFace.Ui, 13, Web.WarningText, 500);
        text.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(text);
        wrap.Children.Add(content);
        return wrap;
    }

    // The guest's identity laid in a 196pt circle with a gradient ring.
    private FrameworkElement Bubble()
    {
        var paint = BubbleGradient.Waiting;
        // The geometry is used here only for its RingWidth. The hue and the highlight flag affect
        // nothing else in this method.
        var geometry = new BubbleGeometry(BubbleSize, OKLCH.Hue(0)) { IsHighlighted = true };
        var shadow = new ShadowSpec(Web.Shadow(0.45), 12, 0, 6);
        var halo = new Grid { Width = BubbleSize, Height = BubbleSize, HorizontalAlignment = HorizontalAlignment.Center };
        // The grid stacks later children on top: the circle's shadow, then the avatar fallback,
        // then the ring's shadow, and the ring last.
        halo.Children.Add(new CircleShape { ShapeShadow = shadow });
        halo.Children.Add(new BubbleFallback(_inputs.DisplayName, _inputs.AvatarUrl, paint, BubbleSize, true));
        var width = geometry.RingWidth;
        // The outline is inset by half the stroke width because the stroke is centred on the path.
        // For example, with a width of 4 the path sits 2 in from the edge, and the stroke covers 0
        // to 4 inside the 196 box.
        var ring = XamlShapes.Stroked(new SwatchShape(SwatchShapeKind.Circle, new CGSize(BubbleSize, BubbleSize))
                .InsetOutline(new CGPoint(0, 0), width / 2), BubblePaint.Linear(paint), width);
        ring.Width = BubbleSize;
        ring.Height = BubbleSize;
        halo.Children.Add(new AlphaMaskShadow(ring, shadow));
        halo.Children.Add(ring);
        return halo;
    }

    private FrameworkElement Status(CallSession.KnockAnswer answer)
    {
        (string title, TaltenorColor color, string? hint) = answer switch
        {
            CallSession.KnockAnswer.Asking => (_l["room.waiting.asking"], Colors.Text.Secondary, null),
            CallSession.KnockAnswer.Unanswered => (_l["room.waiting.unanswered"], Web.WarningText, (string?)_l["room.waiting.unansweredHint"]),
            CallSession.KnockAnswer.Admitted => (_l["room.waiting.admitted"], Web.SuccessText, null),
            _ => (_l["room.waiting.denied"], Web.DangerText, _l["room.waiting.deniedHint"]),
        };
        // The announced text joins the title and the hint with a comma, for example "unanswered
        // text, hint text". Without a hint it is the title alone.
        var announced = new TextElement { Text = hint is null ? title : title + ", " + hint, HorizontalAlignment = HorizontalAlignment.Center };
        var block = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The label colour is chosen per answer above: secondary while asking, warning for
        // unanswered, success for admitted, danger otherwise.
        var label = WebSurfaces.Text(title, MacFace.Ui, 17, color, 500);
        label.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(label);
        // Dots while asking, or once admitted.
        if (answer is CallSession.KnockAnswer.Asking or CallSession.KnockAnswer.Admitted)
            line.Children.Add(new WaitingDots { VerticalAlignment = VerticalAlignment.Center });
        block.Children.Add(line);
        if (hint is not null)
        {
            var sub = WebSurfaces.Text(hint, MacFace.Ui, 13, Colors.Text.Secondary, 400, true);
            sub.TextAlignment = TextAlignment.Center;
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            // Caps the hint's width so longer hint text wraps into several centred lines instead
            // of widening the column.
            sub.MaxWidth = 320;
            block.Children.Add(sub);
        }

        // Points the announcing element at the visible label.
        announced.Source = label;
        announced.Children.Add(block);
        return announced;
    }

    private FrameworkElement Controls()
    {
        var l = _l;
        var pill = new GlassPill(8, 6, 0.945) { HorizontalAlignment = HorizontalAlignment.Center };
        var mic = new GlassControlButton(TaltenorIcon.Microphone, "", 44, false, l);
        // This local function captures mic and reads the current field. It sets the initial look
        // here and runs again after every click, keeping the icon, danger tint and label in step
        // with the flag.
        void SyncMic()
        {
            mic.Surface.Icon = _microphoneOn ? TaltenorIcon.Microphone : TaltenorIcon.MicrophoneSlash;
            mic.Surface.IsDanger = !_microphoneOn;
            SetLabel(mic, _microphoneOn ? l["room.controls.muteMic"] : l["room.controls.unmuteMic"]);
        }

        SyncMic();
        mic.Click += (_, _) =>
        {
            // The flag is flipped and the button refreshed before the callback runs. The callback
            // takes no argument, so the inputs must track the state on their own side.
            _microphoneOn = !_microphoneOn;
            SyncMic();
            _inputs.OnToggleMicrophone();
        };
        pill.Row.Children.Add(mic);
        var camera = new GlassControlButton(TaltenorIcon.Camera, "", 44, false, l);
        void SyncCamera()
        {
            camera.Surface.Icon = _cameraOn ? TaltenorIcon.Camera : TaltenorIcon.CameraSlash;
            camera.Surface.IsDanger = !_cameraOn;
            SetLabel(camera, _cameraOn ? l["room.controls.stopCamera"] : l["room.controls.startCamera"]);
        }

        SyncCamera();
        camera.Click += (_, _) =>
        {
            _cameraOn = !_cameraOn;
            SyncCamera();
            _inputs.OnToggleCamera();
        };
        pill.Row.Children.Add(camera);
        // Unlike mic and camera, which pass an empty title and get their names from SetLabel, the
        // leave button carries a visible localized title. It is always tinted as danger.
        var leave = new GlassControlButton(TaltenorIcon.Phone, l["room.waiting.leave"], 44, false, l);
        leave.Surface.IsDanger = true;
        leave.Click += (_, _) => _inputs.OnLeave();
        pill.Row.Children.Add(leave);
        return pill;
    }

    /// <summary>
    /// The same string becomes both the accessible name and the tooltip, so screen readers and
    /// hover show identical text.
    /// </summary>
    private static void SetLabel(Control control, string label)
    {
        AutomationProperties.SetName(control, label);
        ToolTipService.SetToolTip(control, label);
    }

    /// <summary>Three dots pulsing their opacity on an alternating 1.2s loop.</summary>
    private sealed class WaitingDots : StackPanel
    {
        /// <summary>
        /// Each value is one dot's peak opacity. Every dot starts at half its peak, so the three
        /// dots rest at 0.175, 0.35 and 0.5.
        /// </summary>
        private static readonly double[] Resting = [0.35, 0.7, 1];

        public WaitingDots()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 5;
            IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            foreach (var resting in Resting)
            {
                var dot = new CircleShape
                {
                    Width = 6,
                    Height = 6,
                    Fill = WebPaint.Brush(Colors.Text.Secondary),
                    Opacity = resting * 0.5,
                };
                Children.Add(dot);
                // Pulse once loaded.
                dot.Loaded += (_, _) => Pulse(dot, resting);
            }
        }

        private static void Pulse(UIElement dot, double resting)
        {
            // The animation runs on the element's composition visual, not through XAML properties.
            var visual = (CompositionObject)ElementCompositionPreview.GetElementVisual(dot);
            var compositor = visual.Compositor;
            // The control points (0.42, 0) and (0.58, 1) form the common symmetric ease-in-out
            // curve.
            var easing = compositor.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0f), new Vector2(0.58f, 1f));
            var animation = compositor.CreateScalarKeyFrameAnimation();
            // The middle dot, for example, animates from 0.35 to 0.7. Alternate then plays it back
            // down over another 1.2 seconds, and Forever repeats the cycle without end.
            animation.InsertKeyFrame(0f, (float)(resting * 0.5));
            animation.InsertKeyFrame(1f, (float)resting, easing);
            animation.Duration = TimeSpan.FromSeconds(1.2);
            animation.Direction = AnimationDirection.Alternate;
            animation.IterationBehavior = AnimationIterationBehavior.Forever;
            visual.StartAnimation("Opacity", animation);
        }
    }
}
