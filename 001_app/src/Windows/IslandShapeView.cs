using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

// One outline for every state: a single rounded rectangle whose width,
// height (and radius) interpolate every frame. Two content layers (small,
// open) live inside it and are clipped to its current size.
internal sealed partial class IslandShapeView: Panel
{
    /// <summary>
    /// _change stays null until the first visible change of circle or open state.
    /// </summary>
    private readonly IslandModel _model;
    private readonly Localization _l;
    private readonly IslandPollChoice _choice;
    private Layer? _small, _open;
    private IslandButton? _circleButton;
    private Inputs? _inputs;
    private bool _hasSize;
    private bool _animates;
    private IslandMotion? _change;

    private readonly ContinuousRectangle _fill = new()
    {
        Fill = WebPaint.Brush(IslandStyle.Fill),
        ShapeShadow = new ShadowSpec(Web.Shadow(0.55), 15, 0, 10)
    };
    private readonly Grid _layers = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly ContinuousRectangle _ring = new()
    {
        Stroke = WebPaint.Brush(IslandStyle.Edge),
        StrokeThickness = 1
    };
    private readonly RectangleGeometry _clip = new();
    private readonly ScaleTransform _scale = new() { ScaleX = 1, ScaleY = 1 };
    private readonly IslandTween _width = new(0);
    private readonly IslandTween _height = new(0);
    private readonly IslandTween _radius = new(18);
    private readonly IslandTween _left = new(0);
    private readonly IslandTween _transition = new(1);
    private readonly IslandTween _fade = new(1);

    public IslandShapeView(IslandModel model, Localization l, IslandPollChoice choice)
    {
        _model = model;
        _l = l;
        _choice = choice;
        // Order sets stacking: fill underneath, content in the middle, the edge ring on top so its
        // stroke draws over the content.
        Children.Add(_fill);
        Children.Add(_layers);
        Children.Add(_ring);
        _layers.Clip = _clip;
        RenderTransform = _scale;
        // Scaling is about the centre, so _scale grows and shrinks the shape in place.
        RenderTransformOrigin = new(0.5, 0.5);
        // A transparent brush rather than none keeps the whole panel hit-testable.
        Background = new SolidColorBrush(Colors.Transparent);
    }

    // The shape has no automation identity of its own; its peer only
    // passes its content layers through.
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new ShapePeer(this);

    private sealed partial class ShapePeer: FrameworkElementAutomationPeer
    {
        private IslandShapeView _owner;
        public ShapePeer(IslandShapeView owner) : base(owner) => _owner = owner;

        /// <summary>
        /// Neither a control nor a content element, so the shape drops out of filtered automation
        /// views while its layers stay reachable.
        /// </summary>
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;

        // While the shape is leaving or hidden by the fit, it exposes
        // no children at all.
        protected override IList<AutomationPeer> GetChildrenCore() =>
            _owner.IsLeaving || _owner.IsFitHidden? [] : base.GetChildrenCore();
    }

    /// <summary>
    /// Hosts one of the two content layers. Its content is built once per rebuild, and everything
    /// it shows is registered in Environment.
    /// </summary>
    private sealed class Layer: Grid
    {
        public Layer(IslandShapeView owner, IslandModel.Layer which,
            Inputs inputs, double? labelMax)
        {
            Which = which;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Environment = new()
            {
                IsActive = false,
                ShowsWords = !inputs.IsCircle,
                // Only the compact pill's label is capped; the open
                // card's is not.
                LabelMax = which == IslandModel.Layer.Small ? labelMax : null,
                FitWidth = inputs.FitWidth,
                Compact = inputs.Compact,
                Model = owner._model,
                Localization = owner._l
            };
            // The open and fold callbacks read owner._inputs when invoked, so they follow later
            // passes without a rebuild.
            Content = IslandContent.Make(inputs.Event, which, inputs.Viewer,
                inputs.Actions, Environment,
                () => owner._inputs?.OnOpen(), () => owner._inputs?.OnFold(),
                owner._choice);
            // Content is wrapped in the redirect because Apply blurs Surface, not the layer
            // itself.
            Surface = new(Content);
            Children.Add(Surface);
        }

        public IslandModel.Layer Which { get; }
        public IslandLayerEnvironment Environment { get; }
        public SurfaceRedirect Surface { get; }
        private FrameworkElement Content { get; }

        /// <summary>
        /// Content that is not IIslandContent always refuses, which forces a rebuild.
        /// </summary>
        public bool TryUpdate(Taltenor.Core.CallKitCore.RoomEvent roomEvent, IslandViewer viewer) =>
            Content is IIslandContent content && content.TryUpdate(roomEvent, viewer);

        // Only the current layer takes hits, focus, and automation.
        private bool _active = true;

        /// <summary>
        /// Covers both island buttons and plain tab stops registered in the environment, so no
        /// command of an inactive layer stays reachable by pointer or by tab.
        /// </summary>
        public void SetActive(bool active)
        {
            _active = active;
            Environment.IsActive = active;
            IsHitTestVisible = active;
            foreach (var button in Environment.Buttons)
                button.SetActive(active);
            // Plain controls that are not island buttons follow the
            // layer's tab eligibility.
            foreach (var stop in Environment.Stops)
                stop.IsTabStop = active;
        }
        protected override AutomationPeer OnCreateAutomationPeer() =>
            new LayerPeer(this);

        // Exposes this layer's content only while the layer is active.
        private sealed partial class LayerPeer: FrameworkElementAutomationPeer
        {
            private Layer _layer;
            public LayerPeer(Layer owner) : base(owner) => _layer = owner;

            protected override bool IsControlElementCore() => false;
            protected override bool IsContentElementCore() => false;

            /// <summary>
            /// Reads _active each time the peer is asked, so an inactive layer hides its content
            /// from automation.
            /// </summary>
            protected override IList<AutomationPeer> GetChildrenCore() =>
                _layer._active? base.GetChildrenCore() : [];
        }
    }
}
