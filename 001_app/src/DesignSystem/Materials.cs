using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;
/// <summary>
/// A popover's own background: the rounded rectangle with its shadow, the popover material,
/// a hairline edge, and a padded body on top.
/// </summary>
public sealed class GlassPopover : Grid
{
    public const double Radius = 18;

    public Grid Body { get; } = new();

    /// <summary>The popover's width, its height the content's own.</summary>
    public GlassPopover(double? width = null)
    {
        // With no width the popover takes its content's size.
        if (width is { } w)
        {
            Width = w;
        }

        // Children draw in the order they are added: the shadowed shape, then the glass, then the
        // hairline, then Body. Adding Body earlier would put the glass over the content.
        Children.Add(new ContinuousRectangle { Radius = Radius, ShapeShadow = new ShadowSpec(Web.Shadow(.5), 15, 0, 12) });
        Children.Add(MaterialSurface.Themed(() => MacMaterials.GlassPopoverLight, Colors.Ivory, .945, kind: SwatchShapeKind.RoundedRect, radius: Radius));
        Children.Add(new ContinuousRectangle { Radius = Radius, Stroke = WebPaint.Brush(Web.Hairline(.08)), StrokeThickness = .5 });
        Body.Padding = new Thickness(12);
        Children.Add(Body);
    }
}

/// <summary>
/// A thin vertical divider, 9 wide with a centred 1px line 24 tall, hidden from assistive technology.
/// </summary>
public sealed class GlassPillDivider : Grid
{
    public GlassPillDivider()
    {
        Width = 9;
        Height = 24;

        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(new Rectangle { Width = 1, Height = 24, Fill = WebPaint.Brush(Web.InkAlpha(.1).OnLight(Web.InkAlpha(.042).LightValue)), HorizontalAlignment = HorizontalAlignment.Center });

        // Raw keeps the divider out of the control and content views.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
    }
}

/// <summary>
/// A device's menu button, a small chevron over the control's corner, opening the device's picker on a
/// click, so the microphone and camera each carry one. It shows while hovered or focused.
/// </summary>
public sealed class DeviceQuickPicker : Grid
{
    /// <summary>Keeps the chevron shown regardless of hover or focus, for snapshots.</summary>
    public static bool IsAlwaysShownForSnapshots { get; set; }

    private readonly TaltenorMenuButton _picker;
    private bool _hovered;

    public DeviceQuickPicker(FrameworkElement control, string label, Func<IReadOnlyList<TaltenorMenuItem>> items)
    {
        Children.Add(control);
        var trigger = new Grid { Width = 22, Height = 22 };
        trigger.Children.Add(new CircleShape
        {
            Fill = WebPaint.Brush(Web.RoomCard.OnLight(Light.Elevated).Opacity(.95, 1)),
            ShapeShadow = new ShadowSpec(GlassPill.Black(.45), 4, 0, 2),
        });
        trigger.Children.Add(new CircleShape { Stroke = WebPaint.Brush(Web.Hairline(.1)), StrokeThickness = 1 });
        var chevron = IconView.Create(TaltenorIcon.ChevronDown, 11, Tokens.Colors.White.OnLight(Light.Text.Primary));
        chevron.HorizontalAlignment = HorizontalAlignment.Center;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        trigger.Children.Add(chevron);
        // The translate moves the trigger 4 right and 4 up, over the control's corner, without
        // changing layout.
        _picker = new TaltenorMenuButton(trigger, items, TaltenorMenuEdge.Above, 11)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new TranslateTransform { X = 4, Y = -4 },
        };
        AutomationProperties.SetName(_picker, label);
        AutomationProperties.SetAutomationId(_picker, TaltenorIcons.Name(TaltenorIcon.ChevronDown));
        ToolTipService.SetToolTip(_picker, label);
        Children.Add(_picker);
        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        _picker.GotFocus += (_, _) => Show(true);
        // Both focus events re-read IsShowing, which checks FocusState, so gaining and losing
        // focus go through the same test.
        _picker.LostFocus += (_, _) => Show(true);
        // The chevron starts hidden with no animation unless IsAlwaysShownForSnapshots is set.
        Show(false);
    }

    private bool IsShowing => IsAlwaysShownForSnapshots || _hovered || _picker.FocusState != FocusState.Unfocused;

    private void SetHovered(bool hovered)
    {
        _hovered = hovered;
        Show(true);
    }

    private void Show(bool animate)
    {
        var shown = IsShowing;
        // A hidden chevron also stops taking pointer input, so an invisible button cannot be
        // clicked.
        _picker.IsHitTestVisible = shown;
        WebPaint.AnimateOpacity(_picker, shown ? 1 : 0, animate ? .12 : 0);
    }
}
