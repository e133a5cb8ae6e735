/*
 * Builds the layered parts of a side chat sheet: a frosted composition backdrop whose gradient
 * fade can animate, a thread area that fades the thread's top edge once it is scrolled, a footer
 * stacking a typing line, composer and popovers, a faint non-interactive copy of the whole sheet,
 * and a typing indicator. ChatSheetBehind assembles the frost, thread area and footer into one
 * right-aligned grid. When a footer is given a model, its column height is written to
 * ChatSheetModel.Lift, which Wrap reads to set the thread area's bottom margin. Subscriptions to
 * the model and the chat log are added on Loaded and removed on Unloaded.
 */
using System.ComponentModel;
using System.Numerics;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Media.Rendering.Effects;
using Taltenor.Core.Windows;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Taltenor.App.Windows;

public sealed partial class ChatSheetFrost : FrameworkElement
{
    readonly Compositor _compositor;
    readonly ContainerVisual _root;
    /// <summary>
    /// Each sprite is kept with its mask's gradient so AnimateEdge can move the gradient end
    /// without casting the brush again.
    /// </summary>
    readonly List<(SpriteVisual Sprite, CompositionLinearGradientBrush Gradient)> _layers = new();
    /// <summary>
    /// Fade length given to FadingIn and the x end point the gradients move to; Edge returns the
    /// last target even while an animation is still running.
    /// </summary>
    double _edge = 72;
    public ChatSheetFrost()
    {
        // The frost is decoration only: clicks pass through it and screen readers skip it.
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        _compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _root = _compositor.CreateContainerVisual();
        Add(MaterialBrush.Create(_compositor, Material(), 58.5));
        // On a theme change each mask gets a source built from the current material, and the old
        // brush is disposed only after the swap, so the mask never refers to a disposed brush.
        AppTheme.Follow(this, () =>
        {
            foreach (var layer in _layers)
                if (layer.Sprite.Brush is CompositionMaskBrush mask)
                {
                    var old = mask.Source;
                    mask.Source = MaterialBrush.Create(_compositor, Material(), 58.5);
                    old?.Dispose();
                }
        });
        ElementCompositionPreview.SetElementChildVisual(this, _root);
        // Sprites are sized only here, so they stay zero-sized until the first layout.
        SizeChanged += (_, args) =>
        {
            foreach (var layer in _layers)
                layer.Sprite.Size = new Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
        };
    }
    static MacMaterial Material() => AppTheme.IsLight
        ? MacMaterials.LightUnder(Tokens.Light.Surface, 0.955) : MacMaterials.ChatFrost;
    void Add(CompositionBrush source)
    {
        var mask = MaterialBrush.FadingIn(_compositor, source, _edge);
        var sprite = _compositor.CreateSpriteVisual();
        sprite.Brush = mask;
        // InsertAtTop makes later layers draw over earlier ones.
        _root.Children.InsertAtTop(sprite);
        // The cast throws InvalidCastException if the mask brush's Mask is not a linear gradient.
        _layers.Add((sprite, (CompositionLinearGradientBrush)mask.Mask));
    }
    /// <summary>
    /// Asks for no space, so the frost simply fills whatever area the parent arranges.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => default;
    public double Edge
    {
        get => _edge;
        // Setting Edge jumps straight to the value with no animation.
        set => AnimateEdge(value, _edge, 0);
    }
    /// <summary>
    /// _edge takes the target at once. Both ends are clamped to at least 1, so to = 0 gives an end
    /// point of (1, 0) and the gradient never has zero length. The animation starts from the
    /// caller's 'from', not from the gradient's current value.
    /// </summary>
    public void AnimateEdge(double to, double from, double seconds)
    {
        _edge = to;
        foreach (var layer in _layers)
        {
            var gradient = layer.Gradient;
            if (seconds <= 0)
                gradient.EndPoint = new Vector2((float)Math.Max(1, to), 0);
            else
            {
                var easing = _compositor.CreateCubicBezierEasingFunction(
                    new Vector2(0.16f, 1), new Vector2(0.3f, 1));
                var key = _compositor.CreateVector2KeyFrameAnimation();
                key.InsertKeyFrame(0, new Vector2((float)Math.Max(1, from), 0));
                key.InsertKeyFrame(1, new Vector2((float)Math.Max(1, to), 0), easing);
                key.Duration = TimeSpan.FromSeconds(seconds);
                gradient.StartAnimation("EndPoint", key);
            }
        }
    }
}
static class ChatSheetThreadArea
{
    public static Grid Wrap(ChatThread thread, ChatSheetModel model)
    {
        // Bottom margin is 92 plus the footer height, or 116 with no model; a Lift of 96 gives
        // 188.
        var area = new Grid { Margin = new Thickness(96, 60, 24, 92 + (model?.Lift ?? 116)) };
        thread.MaxWidth = 640;
        // The clip keeps the redirected overlay sprite inside the area's bounds.
        area.SizeChanged += (_, args) =>
            area.Clip = new RectangleGeometry { Rect = new Rect(0, 0, args.NewSize.Width, args.NewSize.Height) };
        var masked = new SurfaceRedirect(thread);
        area.Children.Add(masked);
        var scrolled = false;
        // Ends the redirect while the thread is unscrolled or has no size. Otherwise it builds a
        // new sprite whose alpha runs from 0 at the top to opaque at 64 pixels, and the absolute
        // mapping keeps that fade at 64 pixels at any height.
        void Redirect()
        {
            if (!scrolled || masked.ActualWidth <= 0 || masked.ActualHeight <= 0)
            {
                if (masked.IsRedirected) masked.EndRedirect();
                return;
            }
            var size = new Vector2((float)masked.ActualWidth, (float)masked.ActualHeight);
            var compositor = masked.Compositor;
            var sprite = masked.Redirect(size);
            var gradient = compositor.CreateLinearGradientBrush();
            gradient.MappingMode = CompositionMappingMode.Absolute;
            gradient.StartPoint = new Vector2(0, 0);
            gradient.EndPoint = new Vector2(0, 64);
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(0, ColorHelper.FromArgb(0, 0, 0, 0)));
            gradient.ColorStops.Add(compositor.CreateColorGradientStop(1, ColorHelper.FromArgb(255, 0, 0, 0)));
            var blend = compositor.CreateMaskBrush();
            blend.Source = sprite.Brush;
            blend.Mask = gradient;
            sprite.Brush = blend;
            masked.ShowOverlay(sprite);
        }
        thread.ScrolledChanged += value =>
        {
            scrolled = value;
            Redirect();
        };
        // The sprite's size is fixed when it is made, so it is rebuilt on every resize while
        // scrolled.
        masked.SizeChanged += (_, _) =>
        {
            if (scrolled) Redirect();
        };
        return area;
    }
    /// <summary>
    /// Keeps the other three margins equal to Wrap's, so only the bottom follows the footer.
    /// </summary>
    public static void Lift(Grid area, double lift) =>
        area.Margin = new Thickness(96, 60, 24, 92 + lift);
}
static class ChatSheetFooterLayout
{
    public static Grid Make(CallSession session, Localization l, ChatComposer composer,
        Grid popovers, ChatSheetModel model)
    {
        var root = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(96, 0, 24, 92)
        };
        var column = new StackPanel { MaxWidth = 640 };
        column.Children.Add(new ChatTypingLine(session, l));
        var inputArea = new Grid { MinHeight = 96, Margin = new Thickness(16, 0, 16, 0) };
        var stack = new Grid { VerticalAlignment = VerticalAlignment.Bottom };
        stack.Children.Add(composer);
        // Popovers share the composer's cell, top-aligned, so they overlap the composer instead of
        // taking space.
        popovers.VerticalAlignment = VerticalAlignment.Top;
        stack.Children.Add(popovers);
        inputArea.Children.Add(stack);
        column.Children.Add(inputArea);
        // The footer's measured height becomes Lift; a null model leaves Lift untouched.
        if (model != null)
            column.SizeChanged += (_, args) => model.Lift = args.NewSize.Height;
        root.Children.Add(column);
        return root;
    }
}
public sealed partial class ChatSheetBehind : Grid
{
    readonly ChatSheetModel _model;
    readonly Grid _sheet = new() { HorizontalAlignment = HorizontalAlignment.Right };
    readonly ChatThread _thread;
    bool _isOn;
    /// <summary>
    /// A faint inert copy of the sheet: the composer's callbacks are empty and the footer gets no
    /// model, so this copy never writes Lift.
    /// </summary>
    public ChatSheetBehind(CallSession session, Localization l, bool isOn, ChatSheetModel model)
    {
        _model = model;
        _isOn = isOn;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        _sheet.Children.Add(new ChatSheetFrost());
        _thread = new ChatThread(session, l, true);
        _sheet.Children.Add(ChatSheetThreadArea.Wrap(_thread, model));
        var composer = new ChatComposer(session, l, () => { }, () => { }, () => { }, _ => { },
            () => { }, isInert: true);
        _sheet.Children.Add(ChatSheetFooterLayout.Make(session, l, composer, new Grid(), null));
        Children.Add(_sheet);
        SizeChanged += (_, args) => _sheet.Width = ChatSheetGeometry.Width(args.NewSize.Width);
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a repeated Loaded from subscribing twice.
            _model.PropertyChanged -= OnModelChanged;
            _model.PropertyChanged += OnModelChanged;
            Apply(false);
        };
        Unloaded += (_, _) => _model.PropertyChanged -= OnModelChanged;
        Apply(false);
    }
    public bool IsOn
    {
        get => _isOn;
        // Apply(!value) animates only when turning off: hiding fades over 0.13 seconds, while
        // showing is instant.
        set { _isOn = value; Apply(!value); }
    }
    void OnModelChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(ChatSheetModel.Mode)) Apply(false);
        // SnapSignal is used only as a trigger; its value is never read here.
        if (args.PropertyName == nameof(ChatSheetModel.SnapSignal)) _thread.SnapToEnd();
    }

    /// <summary>
    /// Reports neither control nor content and no children, so automation tools skip the whole
    /// copy.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new HiddenPeer(this);

    void Apply(bool animate)
    {
        // Visible only while on and the mode is not Idle, and then only at 20 percent opacity.
        var on = _isOn && _model.Mode != ChatSheetModel.SheetMode.Idle;
        ChatMotion.Run(this, "Opacity", on ? 0.20 : 0, animate ? 0.13 : 0, 0, ChatMotion.EaseIn);
    }

    sealed partial class HiddenPeer : FrameworkElementAutomationPeer
    {
        public HiddenPeer(ChatSheetBehind owner) : base(owner) { }

        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;

        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
    }
}
/// <summary>The typing indicator above the composer, showing text only while someone types.</summary>
public sealed partial class ChatTypingLine : Grid
{
    readonly CallSession _session;
    readonly Localization _l;
    readonly TextBlock _text;
    public ChatTypingLine(CallSession session, Localization l)
    {
        _session = session;
        _l = l;
        // The fixed height keeps the composer from jumping as typing text appears and clears.
        Height = 20; Padding = new Thickness(16, 0, 16, 0);
        _text = WebSurfaces.Text("", MacFace.Ui, 12, Web.InkMuted, 400);
        _text.HorizontalAlignment = HorizontalAlignment.Left;
        _text.VerticalAlignment = VerticalAlignment.Top;
        LiveRegion.Set(_text, AutomationLiveSetting.Polite, true);
        Children.Add(_text);
        Redraw();
        Loaded += (_, _) =>
        {
            _session.Chat.PropertyChanged -= OnChanged;
            _session.Chat.PropertyChanged += OnChanged;
            Redraw();
        };
        Unloaded += (_, _) => _session.Chat.PropertyChanged -= OnChanged;
    }
    void OnChanged(object sender, PropertyChangedEventArgs args)
    {
        // A null property name means every property may have changed, so it also triggers a
        // redraw.
        if (args.PropertyName is nameof(ChatLog.Typing) or null) Redraw();
    }
    void Redraw()
    {
        _text.Text = ChatTypingText.Text(_session.Chat.Typing.Values, _l);
        // The empty text is kept out of the control view so screen readers don't land on blank
        // text, while the polite live region still announces new text.
        AutomationProperties.SetAccessibilityView(_text,
            _text.Text.Length > 0 ? AccessibilityView.Control : AccessibilityView.Raw);
    }
}
