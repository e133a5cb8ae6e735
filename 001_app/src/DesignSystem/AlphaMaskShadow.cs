/*
 * Places a non-interactive element in the same layout slot and at the same size as a source
 * element, so a shadow for that source can be drawn. It calls Build when the source resizes, when
 * it loads and when its XamlRoot changes. When the shadow colour follows the theme, it recolours
 * the existing brush in place. The XamlRoot handler is added on Loaded and removed on Unloaded.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// One element's shadow, laid out with the source's alignment and margin and measured at its
/// size. It is hit-test-invisible and out of the automation tree.
/// </summary>
public sealed partial class AlphaMaskShadow : FrameworkElement
{
    private readonly FrameworkElement _source;
    private readonly Core.DesignSystem.ShadowSpec _shadow;

    private global::Windows.Foundation.Size _built;
    private double _scale;
    private CompositionColorBrush? _colour;

    public AlphaMaskShadow(FrameworkElement source, Core.DesignSystem.ShadowSpec shadow)
    {
        _source = source;
        _shadow = shadow;

        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        // Alignment and margin are copied once here, so later changes to the source's alignment or
        // margin are not followed.
        HorizontalAlignment = source.HorizontalAlignment;
        VerticalAlignment = source.VerticalAlignment;
        Margin = source.Margin;

        source.SizeChanged += (_, _) => Build();

        if (shadow.Color.FollowsTheme)
        {
            AppTheme.Follow(this, () =>
            {
                // While _colour is still null, the repaint does nothing.
                if (_colour is { } colour) colour.Color = ShapeVisuals.Color(_shadow.Color);
            });
        }

        Loaded += (_, _) =>
        {
            Build();
            // Subscribing on each Loaded and unsubscribing on Unloaded keeps repeated load and
            // unload cycles from stacking handlers.
            if (XamlRoot is { } root) root.Changed += OnRootChanged;
        };
        Unloaded += (_, _) =>
        {
            if (XamlRoot is { } root) root.Changed -= OnRootChanged;
        };
    }

    // DPI transitions (monitor scale changes) do not raise SizeChanged.
    private void OnRootChanged(Microsoft.UI.Xaml.XamlRoot sender, Microsoft.UI.Xaml.XamlRootChangedEventArgs args) => Build();

    /// <summary>
    /// The source's actual size is returned whatever space is offered, so a 120x40 source yields a
    /// desired size of 120x40.
    /// </summary>
    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
        => new(_source.ActualWidth, _source.ActualHeight);
}
