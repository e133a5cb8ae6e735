using System.Numerics;
using Microsoft.UI.Composition;
using global::Microsoft.UI.Xaml;
using global::Microsoft.UI.Xaml.Automation;
using global::Microsoft.UI.Xaml.Hosting;
using global::Microsoft.UI.Xaml.Media;
using global::Microsoft.UI.Xaml.Shapes;
using global::Windows.Foundation;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Media.Rendering.Effects;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A bubble's aura, drawn in composition rather than with XAML shapes. The light lives on one
/// <see cref="SpriteVisual"/> — a linear ramp edge to edge, masked by a radial gradient that keeps its middle
/// and fades it out toward the rim. While the bubble is speaking the sprite is wrapped in a layer that applies
/// a Gaussian blur.
/// </summary>
internal sealed partial class BubbleAura : FrameworkElement
{
    const double TransitionSeconds = 0.4;
    /// <summary>
    /// Fast start and a gentle settle over the 0.4 s transition.
    /// </summary>
    static readonly CubicBezier TransitionCurve = new(0.2, 0.7, 0.3, 1);

    readonly Compositor _compositor;
    readonly ContainerVisual _root;
    readonly SpriteVisual _sprite;
    readonly CompositionLinearGradientBrush _gradient;

    /// <summary>The blur wraps <see cref="_sprite"/> only while the bubble is speaking.</summary>
    LayerVisual? _blurLayer;

    double _size;
    double _hue;
    bool _isHighlighted;
    bool _isSpeaking;

    /// <summary>The aura the speaking transition starts from, captured at the switch-over.</summary>
    (double Inset, double Opacity)? _from;
    DateTime _transitionStart;

    bool _running;
    TimeSpan _lastFrame;
    double _blurScale;

    public BubbleAura()
    {
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        _compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _root = _compositor.CreateContainerVisual();
        _sprite = _compositor.CreateSpriteVisual();

        _gradient = _compositor.CreateLinearGradientBrush();
        _gradient.StartPoint = new Vector2(0, 0.5f);
        _gradient.EndPoint = new Vector2(1, 0.5f);
        _gradient.InterpolationSpace = CompositionColorSpace.Rgb;

        var mask = _compositor.CreateRadialGradientBrush();
        mask.EllipseCenter = new Vector2(0.5f, 0.5f);
        mask.EllipseRadius = new Vector2(0.5f, 0.5f);
        // An opaque stop keeps the linear gradient; the transparent one erases it toward the rim.
        mask.ColorStops.Add(_compositor.CreateColorGradientStop(0, Microsoft.UI.ColorHelper.FromArgb(255, 0, 0, 0)));
        // The transparent stop sits at 0.65 of the radius; beyond it the sprite is fully erased.
        mask.ColorStops.Add(_compositor.CreateColorGradientStop(0.65f, Microsoft.UI.ColorHelper.FromArgb(0, 0, 0, 0)));

        var brush = _compositor.CreateMaskBrush();
        brush.Source = _gradient;
        brush.Mask = mask;
        _sprite.Brush = brush;

        _root.Children.InsertAtTop(_sprite);
        ElementCompositionPreview.SetElementChildVisual(this, _root);

        Loaded += (_, _) => Refresh();
        // Unsubscribes the frame handler so Rendering stops calling into an unloaded element.
        Unloaded += (_, _) => Stop();
    }

    /// <summary>A test seam: draw at this fixed phase instead of the running clock.</summary>
    public double? PulseOverride { get; set; }

    /// <summary>The last pulse drawn.</summary>
    public double CurrentPulse { get; private set; }

    public void Configure(double size, double hue, bool isHighlighted, bool isSpeaking, BubbleGradients.Paint gradient)
    {
        _size = size;
        _hue = hue;
        _isHighlighted = isHighlighted;
        _isSpeaking = isSpeaking;

        _gradient.ColorStops.Clear();
        foreach (var stop in gradient.Stops)
            _gradient.ColorStops.Add(_compositor.CreateColorGradientStop((float)stop.Location, ShapeVisuals.Color(stop.Color)));

        Refresh();
    }

    /// <summary>Ease the aura from its current <see cref="Current"/> reading to the next resting state.</summary>
    public void SpeakingChanged()
    {
        // Reads the current fields, so calling this before Configure captures the old look;
        // calling it after captures the new one and leaves nothing to ease.
        _from = Current();
        _transitionStart = DateTime.UtcNow;
    }

    (double Inset, double Opacity) Current()
    {
        var geometry = new BubbleGeometry(_size, _hue)
        {
            IsHighlighted = _isHighlighted,
            IsSpeaking = _isSpeaking,
            Pulse = CurrentPulse,
        };
        return (geometry.AuraInset, geometry.AuraOpacity);
    }

    void Start()
    {
        // Keeps the handler from being subscribed twice.
        if (_running) return;
        _running = true;
        CompositionTarget.Rendering += OnRendering;
    }

    void Stop()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    void OnRendering(object? sender, object args)
    {
        // A repaint thirty times a second is plenty and spares the compositor.
        if (args is RenderingEventArgs eventArgs)
        {
            // Frames come at most thirty times a second when RenderingTime is available; other
            // argument types draw on every frame.
            if (eventArgs.RenderingTime - _lastFrame < TimeSpan.FromSeconds(1.0 / 30))
                return;
            _lastFrame = eventArgs.RenderingTime;
        }

        Draw();

        // Once the transition has settled and the bubble is still, there is nothing left to draw.
        if (!_isSpeaking && _from is null)
            Stop();
    }

    void Draw()
    {
        if (_size <= 0) return;

        // The pulse swings between 0 and 1 at four radians a second, a period of about 1.57 s; a
        // silent bubble rests at 0.
        var pulse = PulseOverride ?? (_isSpeaking ? 0.5 + (0.5 * Math.Sin(DateTime.UtcNow.TimeOfDay.TotalSeconds * 4)) : 0);
        CurrentPulse = pulse;
        var (inset, opacity) = Current();

        if (_from is { } from)
        {
            var elapsed = (DateTime.UtcNow - _transitionStart).TotalSeconds / TransitionSeconds;
            // A fixed pulse skips the transition so a test frame shows the resting state.
            if (elapsed >= 1 || PulseOverride is not null)
                _from = null;
            else
            {
                var progress = TransitionCurve.Solve(elapsed);
                // Eases from the captured reading toward the live target, which keeps pulsing
                // while the transition runs.
                inset = from.Inset + ((inset - from.Inset) * progress);
                opacity = from.Opacity + ((opacity - from.Opacity) * progress);
            }
        }

        // The inset grows the sprite on every side; e.g. size 80 and inset 6 give a 92-unit square
        // at (-6, -6).
        var side = (float)(_size + (2 * inset));
        _sprite.Size = new Vector2(side, side);
        _sprite.Offset = new Vector3((float)-inset, (float)-inset, 0);
        _sprite.Opacity = (float)opacity;

        UpdateBlur();
    }

    /// <summary>
    /// The blur is paid only while the bubble is speaking — resting bubbles fall back to a plain unblurred
    /// sprite. It wraps the sprite in a layer that extends past the bubble so the layer's edge does not clip
    /// the blur's falloff. Its sigma derives from <see cref="ShadowFalloff"/>.
    /// </summary>
    void UpdateBlur()
    {
        var scale = XamlRoot?.RasterizationScale ?? 0;
        // Without a XamlRoot the scale is zero and the sprite is shown unblurred.
        if (!_isSpeaking || scale <= 0)
        {
            if (_blurLayer is not null)
            {
                // The sprite leaves the old layer before it returns to the root, since a visual
                // can have only one parent.
                _blurLayer.Children.RemoveAll();
                _root.Children.RemoveAll();
                _root.Children.InsertAtTop(_sprite);
                _blurLayer = null;
            }
            return;
        }

        // The layer reaches half the size plus 64 past each edge, e.g. 104 for a size of 80.
        var blurSpread = (float)(_size * 0.5 + 64);
        // The sigma is baked into the effect brush, so the layer is rebuilt only on first use or
        // when the scale changes.
        if (_blurLayer is null || _blurScale != scale)
        {
            _root.Children.RemoveAll();
            _blurLayer?.Children.RemoveAll();

            _blurLayer = _compositor.CreateLayerVisual();
            _blurLayer.Children.InsertAtTop(_sprite);

            // Twice the shadow falloff's sigma per radius, in physical pixels.
            var sigma = ShadowFalloff.GaussianSigmaPerRadius(MacRendering.Screenshot) * 2.0 * scale;
            _blurLayer.Effect = _compositor.CreateEffectFactory(new GaussianBlurEffect
            {
                Name = "Blur",
                StandardDeviation = (float)(sigma * 1.006036217303823),
                // D2D1_GAUSSIANBLUR_OPTIMIZATION_QUALITY
                Optimization = 2,
                // D2D1_BORDER_MODE_SOFT
                BorderMode = 0,
                Source = new CompositionEffectSourceParameter("Layer"),
            }).CreateBrush();

            _root.Children.InsertAtTop(_blurLayer);
            _blurScale = scale;
        }

        _blurLayer.Offset = new Vector3(-blurSpread, -blurSpread, 0);
        _blurLayer.Size = new Vector2((float)_size + (2 * blurSpread), (float)_size + (2 * blurSpread));
        // Draw has just reset the offset to -inset in root space; inside the layer it moves by the
        // spread to stay in place, so this must follow Draw's write on every call.
        _sprite.Offset += new Vector3(blurSpread, blurSpread, 0);
    }

    /// <summary>
    /// Takes no layout space; the aura paints outside its box through composition.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 0);
}

/// <summary>
/// A cubic-bezier(<paramref name="X1"/>, <paramref name="Y1"/>, <paramref name="X2"/>, <paramref name="Y2"/>)
/// timing curve, evaluated as a function of time. The anchors are fixed at (0, 0) and (1, 1), per the CSS specification.
/// </summary>
internal readonly record struct CubicBezier(double X1, double Y1, double X2, double Y2)
{
    /// <summary>The output for input <paramref name="x"/>, which is clamped to [0, 1].</summary>
    public double Solve(double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;

        var t = x;
        // Newton's method on x(t), starting from t = x, for at most eight steps.
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var error = Bezier(t, X1, X2) - x;
            if (Math.Abs(error) < 1e-6) return Bezier(t, Y1, Y2);
            var slope = Slope(t, X1, X2);
            // A near-flat slope would make the next step divide by almost zero.
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }

        // Newton–Raphson stalled — fall back to bisecting, which always converges for a monotone curve.
        var lower = 0.0;
        var upper = 1.0;
        t = x;
        // Thirty-two halvings narrow t to about 2^-32.
        for (var iteration = 0; iteration < 32; iteration++)
        {
            var value = Bezier(t, X1, X2);
            if (Math.Abs(value - x) < 1e-6) break;
            if (value < x) lower = t;
            else upper = t;
            t = (lower + upper) / 2;
        }
        return Bezier(t, Y1, Y2);
    }

    static double Bezier(double t, double p1, double p2)
    {
        var inverse = 1 - t;
        // One coordinate of the curve; the term for the anchor at 0 drops out and the anchor at 1
        // leaves t³.
        return (3 * inverse * inverse * t * p1) + (3 * inverse * t * t * p2) + (t * t * t);
    }

    static double Slope(double t, double p1, double p2)
    {
        var inverse = 1 - t;
        // The derivative of Bezier with respect to t, used for the Newton steps.
        return (3 * inverse * inverse * p1) + (6 * inverse * t * (p2 - p1)) + (3 * t * t * (1 - p2));
    }
}
