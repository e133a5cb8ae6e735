/*
 * Shows a fixed-size circular overlay for one capture state. The states are a countdown digit over
 * a dimming scrim, a review of the taken picture with decline and accept-or-retry buttons, a saved
 * badge, or a failure badge over the scrim. Content is built once in the constructor from the
 * read-only state, so showing a different state needs a new overlay. The whole surface absorbs
 * taps and presses and is clipped to a circle once loaded. Screen readers get one group named by
 * the layout's spoken status, while the digit and badges stay out of the tree.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

public sealed partial class BubbleShotOverlay : Grid
{

    private readonly Localization _l;
    private readonly BubbleShotOverlayLayout _layout;

    public BubbleShotState State { get; }
    private string SpokenStatus => BubbleShotOverlayLayout.SpokenStatus(State, _l);

    public BubbleShotOverlay(BubbleShotState state, double diameter, Action onAccept, Action onDismiss, Localization l)
    {
        _l = l;
        State = state;
        _layout = new(diameter);
        Width = diameter;
        Height = diameter;
        // A transparent brush, unlike no background at all, lets the empty areas of the grid
        // receive pointer input, so the handlers below catch presses anywhere inside.
        Background = new SolidColorBrush(Colors.Transparent);
        // swallow taps and presses so they never reach the content below.
        Tapped += (_, args) => args.Handled = true;
        PointerPressed += (_, args) => args.Handled = true;
        RightTapped += (_, args) => args.Handled = true;
        DesignSystem.AppTheme.KeepDark(this);
        Build(onAccept, onDismiss);
        // The clip is made on Loaded, once the element visual is in use. It reads Width and
        // Height, which were already set to the diameter.
        Loaded += (_, _) => ClipToCircle();
    }

    private void ClipToCircle()
    {
        var visual = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(this);
        var geometry = visual.Compositor.CreateEllipseGeometry();
        geometry.Center = new((float)(Width / 2), (float)(Height / 2));
        // Setting the radius equal to the centre gives a circle that fills the square. For
        // example, a diameter of 120 gives centre (60, 60) and radius (60, 60).
        geometry.Radius = geometry.Center;
        visual.Clip = visual.Compositor.CreateGeometricClip(geometry);
    }

    private void Build(Action onAccept, Action onDismiss)
    {
        // A state not matched here adds no children, leaving only the transparent circle.
        switch (State)
        {
            case BubbleShotState.Countdown count:
            {
                Children.Add(Scrim());
                // Invariant culture keeps the count in plain digits whatever the user's locale.
                var num = WebSurfaces.Text(count.Remaining.ToString(System.Globalization.CultureInfo.InvariantCulture), MacFace.Body, _layout.DigitSize, White);
                num.TextTrimming = TextTrimming.None;
                // Tabular numerals give every digit the same width, so the number does not shift
                // sideways as it counts down.
                Typography.SetNumeralAlignment(num, FontNumeralAlignment.Tabular);
                num.HorizontalAlignment = HorizontalAlignment.Center;
                num.VerticalAlignment = VerticalAlignment.Center;
                // The raw view hides the digit from screen readers, which get the count through
                // the overlay's own name instead.
                AutomationProperties.SetAccessibilityView(num, AccessibilityView.Raw);
                // AlphaMaskShadow: the shadow follows the glyph alpha, not the element's bounding rect.
                Children.Add(new AlphaMaskShadow(num, new(new(0, 0, 0, "#000000", 0.5), 6, 0, 0)));
                // Later children draw on top, so the digit sits above its shadow, which sits above
                // the scrim.
                Children.Add(num);
                break;
            }
            case BubbleShotState.Review review:
                Children.Add(new ShotPicture(review.Shot.Preview, _l["room.selfMenu.shotAlt"]));
                // The controls are added after the picture so they layer over its lower part.
                Children.Add(ReviewControls(review.IsSaving, review.HasFailed, onAccept, onDismiss));
                break;
            case BubbleShotState.Saved:
                // The saved badge is shown without a scrim, unlike the failure case below.
                Children.Add(Badge(TaltenorIcon.Check, new(0, 0, 0, "#000000", 0.6)));
                break;
            case BubbleShotState.CaptureFailed:
                Children.Add(Scrim());
                Children.Add(Badge(TaltenorIcon.AlertCircle, Tokens.Colors.Danger));
                break;
        }
    }

    /// <summary>
    /// A 45% black layer with hit testing off. The overlay itself still swallows taps even though
    /// the scrim does not.
    /// </summary>
    private static Rectangle Scrim() => new()
    {
        Fill = WebPaint.Brush(new(0, 0, 0, "#000000", 0.45)),
        IsHitTestVisible = false
    };

    private Grid ReviewControls(bool isSaving, bool hasFailed, Action onAccept, Action onDismiss)
    {
        var root = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = _layout.ReviewGradientHeight
        };

        // The gradient runs from bottom to top. It starts as black at alpha 179 of 255 (about 70%)
        // at the bottom edge and fades to transparent at the top of the band.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new(0.5, 1),
            EndPoint = new(0.5, 0)
        };
        gradient.GradientStops.Add(new() { Color = Microsoft.UI.ColorHelper.FromArgb(179, 0, 0, 0), Offset = 0 });
        gradient.GradientStops.Add(new() { Color = Microsoft.UI.ColorHelper.FromArgb(0, 0, 0, 0), Offset = 1 });
        root.Children.Add(new Rectangle { Fill = gradient, IsHitTestVisible = false });

        // While saving, the whole row is dimmed to 60%, and CircleButton also disables both
        // buttons.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = _layout.Gap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, 0, _layout.Gap),
            Opacity = isSaving ? 0.6 : 1
        };
        buttons.Children.Add(CircleButton(TaltenorIcon.PhoneOff, _l["room.selfMenu.decline"], new(0, 0, 0, "#000000", 0.55), onDismiss, isSaving));
        // After a failed save, the second button switches to a camera icon, a retry label and the
        // danger colour, but it still calls onAccept.
        buttons.Children.Add(CircleButton(
            hasFailed ? TaltenorIcon.Camera : TaltenorIcon.Check,
            hasFailed ? _l["room.selfMenu.retrySave"] : _l["room.selfMenu.accept"],
            hasFailed ? Tokens.Colors.Danger : Tokens.Colors.DeepIndigo.Base,
            onAccept, isSaving));
        root.Children.Add(buttons);
        return root;
    }

    private PlainButton CircleButton(TaltenorIcon symbol, string label, TaltenorColor background, Action action, bool isSaving)
    {
        var size = _layout.ButtonSize;
        var content = new Grid { Width = size, Height = size };
        var circle = new CircleShape { Fill = WebPaint.Brush(background) };
        content.Children.Add(circle);
        var icon = IconView.Create(symbol, _layout.IconSize, WebPaint.Color(White));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        // the shape the focus ring follows
        var keyboardHit = new CircleShape();
        content.Children.Add(keyboardHit);

        var button = new PlainButton { Content = content, IsEnabled = !isSaving };
        // The focus ring uses the empty circle and a radius of half the button size, so it traces
        // the round button rather than its square bounds.
        new FocusRing(button, keyboardHit, size / 2, Tokens.Colors.Accent.DarkValue);
        // The automation id comes from the icon, so the accept and retry variants get different
        // ids.
        AutomationProperties.SetAutomationId(button, TaltenorIcons.Name(symbol));
        AutomationProperties.SetName(button, label);
        // The same label serves as both the accessible name and the tooltip.
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => action();
        return button;
    }

    // rounded-rectangle, not ellipse
    private Grid Badge(TaltenorIcon symbol, TaltenorColor background)
    {
        var size = _layout.BadgeSize;
        var frame = new Grid
        {
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        frame.Children.Add(new ContinuousRectangle { Radius = _layout.BadgeRadius, Fill = WebPaint.Brush(background) });
        var icon = IconView.Create(symbol, _layout.IconSize, WebPaint.Color(White));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        frame.Children.Add(icon);
        // Hiding the badge keeps its icon out of the screen-reader tree. The overlay's name
        // already carries the status.
        AutomationProperties.SetAccessibilityView(frame, AccessibilityView.Raw);
        return frame;
    }

    private sealed partial class OverlayPeer : FrameworkElementAutomationPeer
    {
        private BubbleShotOverlay _owner;
        public OverlayPeer(BubbleShotOverlay owner) : base(owner) => _owner = owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// The name is read from SpokenStatus each time it is requested, so it follows the state
        /// held by this overlay.
        /// </summary>
        protected override string GetNameCore() => _owner.SpokenStatus;
        /// <summary>
        /// Polite tells screen readers to announce changes to this region without interrupting
        /// current speech.
        /// </summary>
        protected override AutomationLiveSetting GetLiveSettingCore() => AutomationLiveSetting.Polite;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new OverlayPeer(this);

    private static readonly TaltenorColor White = new(1, 1, 1, "#FFFFFF", 1);

    private sealed partial class ShotPicture : Grid
    {
        private readonly string _label;
        public ShotPicture(object preview, string label)
        {
            _label = label;
            IsHitTestVisible = false;
            // A Brush preview is used as it is. An ImageSource is wrapped with UniformToFill, so
            // it covers the area and crops any overflow. Anything else, null included, leaves the
            // picture empty.
            var fill = preview as Brush
                ?? (preview is ImageSource image ? new ImageBrush { ImageSource = image, Stretch = Stretch.UniformToFill } : null);
            if (fill != null)
                Children.Add(new Rectangle { Fill = fill });
        }

        private sealed partial class PicturePeer : FrameworkElementAutomationPeer
        {
            private ShotPicture _owner;
            public PicturePeer(ShotPicture owner) : base(owner) => _owner = owner;
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
            protected override bool IsControlElementCore() => true;
            protected override string GetNameCore() => _owner._label;
            /// <summary>
            /// An empty child list keeps the inner rectangle out of the tree, so the picture reads
            /// as one image named by its label.
            /// </summary>
            protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new PicturePeer(this);
    }
}
