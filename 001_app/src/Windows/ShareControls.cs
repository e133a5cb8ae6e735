using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Taltenor.App.Windows;

/// <summary>The fullscreen stage's screenshot action: one camera glyph that turns into its loader while the capture is made,
/// so a click while working does nothing rather than layering a second capture over the first.</summary>
internal sealed class ShareScreenshotButton : PlainButton {
    private bool _isWorking;
    private readonly Grid _root = new() { Width = Diameter, Height = Diameter };
    private readonly IconView _camera;
    /// <summary>
    /// The loader starts collapsed, so the camera shows until IsWorking is set.
    /// </summary>
    private readonly LoaderCircle _loader = new() { Visibility = Visibility.Collapsed };
    private readonly Localization _l;
    private readonly Action _onTake;

    /// <summary>The button's fixed size.</summary>
    public const double Diameter = 32;

    public ShareScreenshotButton(Localization l, Action onTake) {
        _l = l;
        _onTake = onTake;
        // The same localized string is the automation name and the tooltip.
        var name = l["room.stage.takeScreenshot"];
        // One camera glyph at sixteen, coloured by the hover state.
        _camera = IconView.Create(TaltenorIcon.CameraFill, 16, Colour());
        _loader.Colour = Colour();
        _camera.HorizontalAlignment = _loader.HorizontalAlignment = HorizontalAlignment.Center;
        _camera.VerticalAlignment = _loader.VerticalAlignment = VerticalAlignment.Center;
        // The shape the focus ring is drawn from.
        var clip = new CapsuleShape { Visibility = Visibility.Collapsed };
        _root.Children.Add(_camera);
        _root.Children.Add(_loader);
        _root.Children.Add(clip);
        Content = _root;
        VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetName(this, name);
        _ = new FocusRing(this, clip, 0, Tokens.Colors.Accent.DarkValue);
        TaltenorTooltip.Attach(this, name, TaltenorTooltip.Side.Bottom);
        // The button never sets IsWorking itself. The guard holds only once the owner marks the
        // capture in flight, as ShareStageHeader.Update does.
        Click += (_, _) => { if (!IsWorking) _onTake(); };
    }

    /// <summary>Whether a capture is in flight; a click while working does nothing.</summary>
    public bool IsWorking {
        get => _isWorking;
        // Changing the loader's Visibility fires its property callback, which starts or stops the
        // turn.
        set { _isWorking = value; _camera.Visibility = value ? Visibility.Collapsed : Visibility.Visible; _loader.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    }

    /// <summary>
    /// Both glyphs are recoloured, including the hidden one, so whichever shows next matches the
    /// hover state. animate is ignored.
    /// </summary>
    protected override void OnStateChanged(bool animate) {
        var colour = Colour();
        _camera.Color = colour;
        _loader.Colour = colour;
    }

    private global::Windows.UI.Color Colour() => WebPaint.ColorDark(IsHovered ? Web.Ink : Web.InkSubtle);

    /// <summary>The circular loader: its three-quarter arc, turning once a second.</summary>
    private sealed class LoaderCircle : Grid {
        /// <summary>
        /// Sixteen matches the camera glyph, so swapping the two does not shift the layout.
        /// </summary>
        private const double Size = 16;

        private Storyboard _storyboard;
        private readonly SolidColorBrush _brush = new();

        public LoaderCircle() {
            Width = Height = Size;
            // The loader takes no clicks, which reach the button. It stays out of the automation
            // tree.
            IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            // The arc is drawn in a 24-unit box with radius 9 around (12, 12). Scaling by 2/3
            // gives 16, with the centre at (8, 8). The stroke is 16 / 12 ≈ 1.33, because the
            // geometry transform leaves it unscaled.
            var arc = new Path { Stroke = _brush, StrokeThickness = Size / 12, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Data = new PathGeometry {
                Transform = new ScaleTransform { ScaleX = 2.0 / 3.0, ScaleY = 2.0 / 3.0 },
                Figures = { new PathFigure {
                    StartPoint = new(21, 12), IsClosed = false,
                    Segments = { new ArcSegment { Point = new(14.781, 3.44), Size = new(9, 9), IsLargeArc = true, SweepDirection = SweepDirection.Clockwise } }
                } }
            } };
            // (8, 8) is where the scaled arc's centre lands, so the arc spins in place.
            var turn = new RotateTransform { CenterX = Size / 2, CenterY = Size / 2 };
            RenderTransform = turn;
            Children.Add(arc);

            // Turns only while visible and loaded.
            void Sync() {
                // A hidden or unloaded loader stops, so a collapsed one does not keep animating.
                if (Visibility != Visibility.Visible || !IsLoaded) { Stop(); return; }
                // This return prevents a second storyboard from stacking on a running one.
                if (_storyboard is not null) return;
                var animation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(1), RepeatBehavior = RepeatBehavior.Forever };
                Storyboard.SetTarget(animation, turn);
                Storyboard.SetTargetProperty(animation, nameof(RotateTransform.Angle));
                _storyboard = new Storyboard();
                _storyboard.Children.Add(animation);
                _storyboard.Begin();
            }
            Loaded += (_, _) => Sync();
            // Unloading stops the turn, and a later Loaded restarts it through Sync.
            Unloaded += (_, _) => Stop();
            // A visibility change rechecks whether the turn plays.
            RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => Sync());
        }

        /// <summary>The arc follows the current hover grey; the turn does not stop either way.</summary>
        public global::Windows.UI.Color Colour {
            get => _brush.Color;
            set => _brush.Color = value;
        }

        /// <summary>
        /// Clearing the field lets the next Sync build a fresh storyboard.
        /// </summary>
        private void Stop() { _storyboard?.Stop(); _storyboard = null; }
    }
}

/// <summary>The share control: a glass icon whose menu starts sharing the entire screen or a window.</summary>
internal sealed class ShareStartMenu : Grid {
    private readonly GlassControlSurface _surface;

    public ShareStartMenu(TaltenorIcon icon, string label, Localization l, Action<SharePickerStart> onStart, double size = 40) {
        _surface = new(icon, size);
        // The items are always enabled. Disabling happens on the button itself. The radius
        // truncates, so size 41 gives 20.
        Button = new(_surface, () => Items(l, true, onStart), edge: TaltenorMenuEdge.Above, radius: (int)(size / 2)) { Width = size, Height = size };
        Button.StateChanged += Paint;
        // Paint also runs on enable changes, so the dimming and hover follow IsMenuEnabled.
        Button.IsEnabledChanged += (_, _) => Paint();
        // Label has no getter. It only writes the name and tooltip onto Button, not onto this
        // grid.
        Label = label;
        Children.Add(Button);
    }

    public TaltenorMenuButton Button { get; }

    /// <summary>A single control's meaning, for automation and its tip: what picking from its menu does.</summary>
    public string Label { set { AutomationProperties.SetName(Button, value); Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(Button, value); } }

    /// <summary>Whether the button can open its menu; a disabled one is dimmed.</summary>
    public bool IsMenuEnabled {
        get => Button.IsEnabled;
        set => Button.IsEnabled = value;
    }

    private void Paint() {
        // A disabled button never shows the hover highlight.
        _surface.SetHovered(Button.IsHovered && Button.IsEnabled);
        // 0.4 dims the whole grid, surface and icon together.
        Opacity = Button.IsEnabled ? 1 : 0.4;
    }

    /// <summary>The menu's two verbs: share the entire screen or a window.</summary>
    public static IReadOnlyList<TaltenorMenuItem> Items(Localization l, bool isEnabled = true, Action<SharePickerStart> onStart = null) => [
        TaltenorMenuItem.Command(l["room.controls.shareEntireScreen"], icon: null, isEnabled: isEnabled, action: () => onStart?.Invoke(SharePickerStart.EntireScreen)),
        TaltenorMenuItem.Command(l["room.controls.shareWindow"], icon: null, isEnabled: isEnabled, action: () => onStart?.Invoke(SharePickerStart.Window)),
    ];
}
