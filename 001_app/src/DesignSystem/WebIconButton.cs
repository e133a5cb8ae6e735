/*
 * Builds a fixed-size square toolbar button whose content is a grid holding a fill shape, a glyph
 * and a focus ring, all scaled by one shared transform. Fill and glyph colours come from the tone
 * and from whether the pointer hovers over an enabled button. PlainButton calls OnStateChanged on
 * hover changes, animated, and on enabled changes, instantly. Pressing shrinks the grid slightly
 * and releasing restores it. The label sets the accessible name and tooltip, and IsExpanded feeds
 * an ExpandedState that the automation peer reads for the ExpandCollapse pattern.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using TaltenorColor = Taltenor.Core.DesignSystem.TaltenorColor;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A toolbar icon button: a round or square fill behind a glyph, in one of
/// three tones.
/// </summary>
public sealed class WebIconButton : PlainButton
{
    public enum IconShape { Circle, Square }
    public enum Tone { Neutral, Accent, Danger }

    private readonly IconView _glyph;
    private readonly Grid _box = new();
    private readonly ContinuousRectangle _fill = new();
    private readonly ContinuousRectangle _ring = new();
    private readonly ScaleTransform _scale = new();
    /// <summary>
    /// Last pressed state seen, so the scale animates only when IsPressed actually flips.
    /// </summary>
    private bool _wasPressed;

    public WebIconButton(
        string label,
        TaltenorIcon icon,
        WebControlSize size = WebControlSize.Md,
        IconShape shape = IconShape.Circle,
        Tone tone = Tone.Neutral)
    {
        Label = label;
        Size = size;
        Shape = shape;
        ButtonTone = tone;

        _glyph = IconView.Create(icon, WebControlSizes.IconSize(size), Ink(tone, hovered: false));
        _glyph.HorizontalAlignment = HorizontalAlignment.Center;
        _glyph.VerticalAlignment = VerticalAlignment.Center;

        var box = WebControlSizes.Height(size);
        _box.Width = box;
        _box.Height = box;
        _box.RenderTransformOrigin = new(0.5, 0.5);
        _box.RenderTransform = _scale;
        // Order sets stacking: the fill is drawn under the glyph, and the ring over both.
        _box.Children.Add(_fill);
        _box.Children.Add(_glyph);
        _box.Children.Add(_ring);

        Content = _box;
        Width = box;
        Height = box;

        // The focus ring is a child of the button with the button's own corner
        // radius, so it sits inside the button's bounds.
        _ = new FocusRing(this, _ring, Radius, Tokens.Colors.Accent);
        // Content is the grid rather than an IconView, so PlainButton's content-derived id is
        // empty; this id from the icon is set after Content is assigned so it replaces that empty
        // one.
        AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(icon));

        RegisterPropertyChangedCallback(ButtonBase.IsPressedProperty, (_, _) =>
        {
            if (IsPressed == _wasPressed)
            {
                return;
            }
            _wasPressed = IsPressed;
            // Shrinks to 0.95 while held and returns to 1 on release, about the centre set by the
            // origin above.
            WebPaint.AnimateScale(_scale, IsPressed ? 0.95 : 1.0, 0.1);
        });

        Loaded += (_, _) => OnStateChanged(animate: false);
        // Painted now so the button has colours before it loads, and again without animation once
        // Loaded fires.
        OnStateChanged(animate: false);
    }

    public WebControlSize Size { get; }
    public IconShape Shape { get; }
    public Tone ButtonTone { get; }

    /// <summary>Also the name a screen reader announces — so it names the action.</summary>
    public string Label
    {
        get => _label;
        set
        {
            _label = value;
            AutomationProperties.SetName(this, value);
            ToolTipService.SetToolTip(this, value);
        }
    }

    /// <summary>Null when the button toggles nothing; true and false map to Expanded and Collapsed.</summary>
    public bool? IsExpanded
    {
        get => _expanded.Value;
        set => _expanded.Set(this, value);
    }

    private string _label = "";
    private readonly ExpandedState _expanded = new();

    protected override AutomationPeer OnCreateAutomationPeer() => new ExpandableButtonPeer(this, _expanded);

    /// <summary>
    /// The box is square, so a circle's radius is half its height: a height of 32 gives 16.
    /// </summary>
    private double Radius => Shape == IconShape.Circle ? WebControlSizes.Height(Size) / 2 : WebControlSizes.Radius(Size);

    public static TaltenorColor Fill(Tone tone, bool hovered) => tone switch
    {
        Tone.Neutral => hovered ? Tokens.Colors.Hover : Tokens.Colors.Elevated,
        Tone.Accent => hovered ? Tokens.Colors.DeepIndigo.Light : Tokens.Colors.DeepIndigo.Base,
        _ => Tokens.Colors.Danger.Opacity(hovered ? 0.88 : 1)
    };

    public static TaltenorColor Ink(Tone tone, bool hovered) => tone == Tone.Neutral
        ? (hovered ? Tokens.Colors.Text.Primary : Tokens.Colors.Text.Secondary)
        : Tokens.Colors.White;

    protected override void OnStateChanged(bool animate)
    {
        // Hover counts only when enabled, so a disabled button keeps its resting colours; without
        // animation the duration is 0 and colours change at once.
        var hovered = IsHovered && IsEnabled;
        var duration = animate ? 0.12 : 0;
        _fill.Radius = Radius;
        _fill.SetFillColor(Fill(ButtonTone, hovered), duration);
        _glyph.AnimateColor(Ink(ButtonTone, hovered), duration);

        // Dims fill, glyph and ring together, since all three live in the grid.
        _box.Opacity = IsEnabled ? 1 : 0.4;
    }
}
