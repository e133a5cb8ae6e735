using System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// An eight-spoke activity mark.
///
/// It animates opacity rather than angle: a bright head steps around a
/// symmetric wheel, and each spoke after it is a little dimmer until the
/// eighth fades out. The head runs at eight steps a second, and each spoke's
/// trail sits an eighth of a second behind the last.
/// </summary>
public sealed class MiniSpinner : Canvas
{
    private const int Spokes = 8;

    /// <summary>
    /// Small draws a 16px box with 2px spokes that run 5px long, from 3 to 8 out from the centre.
    /// </summary>
    public static MiniSpinner Small() => new(16, spokeWidth: 2, inner: 3, outer: 8);

    // 8 spokes, each a 1.25px round-capped bar from 1.75px to 4.75px out from
    // the centre of a 10px box, starting at the top and stepping clockwise.
    public MiniSpinner() : this(10, spokeWidth: 1.25, inner: 1.75, outer: 4.75) { }

    private readonly double _spokeWidth;
    private readonly double _outer;
    private readonly Rectangle[] _spokes = new Rectangle[Spokes];
    private DispatcherQueueTimer? _timer;
    private int _lead;

    private MiniSpinner(double box, double spokeWidth, double inner, double outer)
    {
        _spokeWidth = spokeWidth;
        _outer = outer;
        Width = box;
        Height = box;
        IsHitTestVisible = false;

        // Only a mark until someone names it through Announce.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        for (var i = 0; i < Spokes; i++)
        {
            var spoke = new Rectangle
            {
                Width = spokeWidth,
                Height = outer - inner,
                RadiusX = spokeWidth / 2,
                RadiusY = spokeWidth / 2,
                Fill = new SolidColorBrush(SpokeColour),
                RenderTransformOrigin = new(0.5, outer / (outer - inner)),
                RenderTransform = new RotateTransform { Angle = i * 360.0 / Spokes }
            };
            _spokes[i] = spoke;
            Children.Add(spoke);
        }

        Place(new(box, box));
        SizeChanged += (_, args) => Place(args.NewSize);
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        // The first Paint gives an unloaded or pinned mark its static fade.
        Paint();
        AppTheme.Follow(this, () =>
        {
            foreach (var spoke in _spokes)
            {
                spoke.Fill = new SolidColorBrush(SpokeColour);
            }
        });
    }

    /// <summary>
    /// White when apps are dark, black when they are light. Read each time a
    /// brush is made, so a theme change repaints a mark already open.
    /// </summary>
    private static global::Windows.UI.Color SpokeColour
        => SystemAppearance.AppsAreDark ? Colors.White : Colors.Black;

    /// <summary>
    /// Names the mark, and exposes it as content a screen reader reads.
    /// </summary>
    public void Announce(string name)
    {
        AutomationProperties.SetName(this, name);
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Content);
    }

    /// <summary>
    /// When set, a mark that loads stays still instead of moving.
    /// </summary>
    public static bool Pinned { get; set; }

    /// <summary>
    /// Reports the mark as a progress bar.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new BusyPeer(this);

    private sealed class BusyPeer(MiniSpinner owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.ProgressBar;

        protected override string GetClassNameCore() => nameof(MiniSpinner);
    }

    private void Place(Size size)
    {
        foreach (var spoke in _spokes)
        {
            SetLeft(spoke, size.Width / 2 - _spokeWidth / 2);
            // Placing the top at centre minus outer makes the bar span from outer to inner above
            // the centre. In a 10px box it runs from 0.25 to 3.25.
            SetTop(spoke, size.Height / 2 - _outer);
        }
    }

    private void Start()
    {
        // Loaded can fire again after Unloaded, and this guard stops a second timer. When Pinned,
        // the mark keeps its first Paint and never moves.
        if (_timer is not null || Pinned)
        {
            return;
        }
        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(0.125);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) =>
        {
            // The head wraps through 0 to 7.
            _lead = (_lead + 1) % Spokes;
            Paint();
        };
        _timer.Start();
    }

    private void Stop()
    {
        _timer?.Stop();
        // Clearing the timer lets a later Loaded start a fresh one.
        _timer = null;
    }

    /// <summary>
    /// Each step, the head lands on one spoke and the rest fade behind it:
    /// spoke i trails the head by (lead − i) steps — 0, -0.035, ..., -0.245 —
    /// fading linearly from 0.28 to 0.035.
    /// </summary>
    private void Paint()
    {
        for (var i = 0; i < Spokes; i++)
        {
            // Adding Spokes keeps the remainder non-negative. A steps value of 0 is the head, and
            // 7 is the spoke just ahead of it.
            var steps = (_lead - i + Spokes) % Spokes;
            // The head is at 0.28 and each step back loses 0.035, so at 7 steps it is 0.28 - 0.245
            // = 0.035.
            _spokes[i].Opacity = 0.28 - steps * 0.035;
        }
    }
}
