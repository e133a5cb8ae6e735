using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using WinPanel = Microsoft.UI.Xaml.Controls.Panel;
using WindowsRect = Windows.Foundation.Rect;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.DesignSystem;

/// Realises path commands as XAML shapes.
public static class XamlShapes
{
	/// A solid path with no outline.
	public static Path Filled(IReadOnlyList<PathCommand> outline, Brush fill) =>
		new()
		{
			Data = XamlPathSink.From(outline),
			Fill = fill,
			IsHitTestVisible = false,
		};

	/// A stroked path with flat ends; sharp corners are split into bevels so
	/// the miter join never grows long spikes.
	public static Path Stroked(IReadOnlyList<PathCommand> outline, Brush stroke, double lineWidth) =>
		new()
		{
			Data = XamlPathSink.From(StrokeJoins.BevelSplit(outline, 10)),
			Stroke = stroke,
			StrokeThickness = lineWidth,
			StrokeStartLineCap = PenLineCap.Flat,
			StrokeEndLineCap = PenLineCap.Flat,
			StrokeLineJoin = PenLineJoin.Miter,
			StrokeMiterLimit = 10,
			IsHitTestVisible = false,
		};
}

/// A leaf hosting a composition-rendered shadow layer, rebuilt when the
/// rasterization scale changes.
public sealed class ShadowElement : FrameworkElement
{
	private IReadOnlyList<PathCommand> _outline;
	private readonly ShadowSpec _shadow;
	private readonly MacRendering _rendering;
	private Microsoft.UI.Composition.LayerVisual _layer;
	/// <summary>
	/// Starts at 0, which no rasterization scale equals, so the first `Build` always creates a
	/// layer.
	/// </summary>
	private double _scale;

	public ShadowElement(
		IReadOnlyList<PathCommand> outline,
		ShadowSpec shadow,
		MacRendering rendering
	)
	{
		IsHitTestVisible = false;
		_outline = outline;
		_shadow = shadow;
		_rendering = rendering;
		Loaded += (_, _) =>
		{
			Build();
			// Subscribed after the first build. `Changed` fires for more than scale changes, and
			// `Build` returns early unless the scale differs.
			XamlRoot.Changed += OnRootChanged;
		};
		Unloaded += (_, _) =>
		{
			// `XamlRoot` may already be gone on unload, hence the null-conditional.
			XamlRoot?.Changed -= OnRootChanged;
		};
	}

	public ShadowSpec Spec => _shadow;

	/// Swaps the shape in place for a new outline.
	public void SetOutline(IReadOnlyList<PathCommand> outline)
	{
		_outline = outline;
		// Before the first load there is no layer yet. The new outline is kept and used when
		// `Build` runs.
		if (_layer is { } layer)
			ShapeVisuals.Reshape(layer, outline, _shadow, _rendering);
	}

	private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Build();

	private void Build()
	{
		var scale = XamlRoot?.RasterizationScale ?? 1;
		if (scale == _scale)
			return;
		_scale = scale;

		var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
		_layer = ShapeVisuals.Shadow(compositor, _outline, _shadow, _rendering, scale);
		// A rebuild replaces the previous child visual rather than adding another.
		ElementCompositionPreview.SetElementChildVisual(this, _layer);
	}
}

/// <see cref="IShapePainter"/> over a <see cref="WinPanel"/>, adding each
/// painted shape to the panel as a XAML element.
public sealed class XamlShapePainter : IShapePainter
{
	public XamlShapePainter(WinPanel target) => Target = target;

	public WinPanel Target { get; }

	/// <summary>
	/// Adds a background rectangle; it removes none of the shapes already on the panel.
	/// </summary>
	public void Clear(CGSize size, TaltenorColor background) =>
		Target.Children.Add(
			new Rectangle { Width = size.Width, Height = size.Height, Fill = WebPaint.Brush(background) }
		);

	public void Fill(
		IReadOnlyList<PathCommand> outline,
		TaltenorColor fill,
		ShadowSpec? shadow,
		MacRendering rendering
	)
	{
		// The shadow goes in before the fill so it draws beneath it.
		if (shadow is { } shadowSpec)
			Target.Children.Add(new ShadowElement(outline, shadowSpec, rendering));
		Target.Children.Add(XamlShapes.Filled(outline, WebPaint.Brush(fill)));
	}

	public void Stroke(IReadOnlyList<PathCommand> insetOutline, TaltenorColor color, double lineWidth) =>
		Target.Children.Add(XamlShapes.Stroked(insetOutline, WebPaint.Brush(color), lineWidth));
}
