using System;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Taltenor.App.DesignSystem;
using Taltenor.App.Notifications;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;
using Shared = Taltenor.Core.DesignSystem.Tokens.Colors;
using LightTokens = Taltenor.Core.DesignSystem.Tokens.Light;
using Web = Taltenor.Core.DesignSystem.Web;
using WinRT;

namespace Taltenor.App.Windows;

/// <summary>
/// The tray's layers: it shows one <see cref="TrayLayer"/> at a time and, when asked to animate, morphs its own size
/// from the previous layer's to the next one's, following the rendering clock only while the morph runs.
/// </summary>
internal sealed class TrayLayers : Panel
{
    private TrayLayer? _showing;
    private Size _shown;

    public TrayLayers()
    {
        // Stops any morph so the static Rendering event does not keep calling this panel after it
        // is unloaded.
        Unloaded += (_, _) => StopMorph();
    }

    /// <summary>The desired size of the layer being shown.</summary>
    public Size Target => _showing?.DesiredSize ?? new Size(0, 0);

    public void Show(TrayLayer layer, bool animate, bool toChips)
    {
        // Showing the same layer again neither restarts nor stops a running morph.
        if (ReferenceEquals(_showing, layer)) return;
        var hadOne = _showing is not null;
        _showing = layer;
        // Morph only from a layer that was already shown with a real size.
        if (animate && hadOne && _shown.Width > 0 && _shown.Height > 0)
        {
            // The morph starts from the size last returned by measure. If a morph was already
            // running, that is its current size.
            _morphFrom = _shown;
            _morphToChips = toChips;
            _clock = Stopwatch.StartNew();
            Follow(true);
        }
        else StopMorph();
        InvalidateMeasure();
    }

    private void StopMorph()
    {
        _clock = null;
        Follow(false);
    }

    private void Follow(bool on)
    {
        // Keeps the Rendering handler subscribed at most once.
        if (on == _following) return;
        _following = on;
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>The morph clock; null when no morph is running.</summary>
    private Stopwatch? _clock;
    private Size _morphFrom;
    private bool _morphToChips;
    private bool _following;

    public bool IsMorphing => _clock is not null;

    /// <summary>Raised each frame of a morph with the elapsed morph seconds.</summary>
    public event Action<double>? Morphing;

    private void OnFrame(object? sender, object args)
    {
        if (_clock is { } clock)
        {
            var duration = EventsTrayRules.MorphDuration(_morphToChips);
            // Clamped so the last Morphing call receives exactly the duration; the morph stops on
            // that same frame.
            var seconds = Math.Min(clock.Elapsed.TotalSeconds, duration);
            if (seconds >= duration) StopMorph();
            Morphing?.Invoke(seconds);
        }
        // Each frame remeasures so MeasureOverride reads the clock. After StopMorph the clock is
        // null, so the final measure settles on Target.
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Layers are measured without constraint, so each reports its natural size regardless of
        // the current morph size.
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (var child in Children) child.Measure(infinite);
        var size = Target;
        if (_clock is { } clock)
        {
            var morphed = EventsTrayRules.MorphSize(
                new CGSize(_morphFrom.Width, _morphFrom.Height),
                new CGSize(size.Width, size.Height),
                _morphToChips, clock.Elapsed.TotalSeconds);
            // Clamped at zero, so no frame produces a negative size.
            size = new Size(Math.Max(0, morphed.Width), Math.Max(0, morphed.Height));
        }
        // Remembered so the next morph starts from what was last shown.
        _shown = size;
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
        {
            var desired = child.DesiredSize;
            // Layers are bottom-aligned. For example, a 180-high layer in a 120-high panel is
            // placed at y = -60, and its top 60 are clipped.
            child.Arrange(new Rect(0, finalSize.Height - desired.Height, desired.Width, desired.Height));
        }
        // Layers are bottom-aligned and may be larger than the panel during a morph; clip them to its bounds.
        Clip = new RectangleGeometry { Rect = new Rect(0, 0, finalSize.Width, finalSize.Height) };
        return finalSize;
    }
}

internal sealed class TrayChips : Microsoft.UI.Xaml.Controls.StackPanel
{
    /// <summary>
    /// Also used as the chip's left padding, so the icon tile sits as far from the chip edge as the
    /// chips sit from the tray edge.
    /// </summary>
    public const double LayerPadding = 6;

    /// <summary>
    /// Keyed by kind. Focus expects Timer or Poll, the only kinds added here.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<SharedEventKind, TrayChip> _chips = [];

    public TrayChips(Localization l, Action<SharedEventKind> onChip)
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal;
        Spacing = LayerPadding;
        Padding = new Thickness(LayerPadding);
        foreach (var kind in new[] { SharedEventKind.Timer, SharedEventKind.Poll })
        {
            var chip = new TrayChip(kind, kind == SharedEventKind.Timer ? l["room.events.timer"] : l["room.events.poll"],
                EventsTray.IsAvailable(kind));
            chip.Click += (_, _) => onChip(kind);
            _chips[kind] = chip;
            Children.Add(chip);
        }
    }

    /// <summary>Whether the chips take Tab stops.</summary>
    public void SetActive(bool active)
    {
        // Turned off while another layer is shown, so hidden chips drop out of the Tab order.
        foreach (var chip in _chips.Values) chip.IsTabStop = active;
    }

    /// <summary>Moves keyboard focus to one kind's chip.</summary>
    public void Focus(SharedEventKind kind) => _chips[kind].Focus(FocusState.Programmatic);
}

/// <summary>
/// One launcher chip: a capsule holding a round icon tile and the event kind's name. Its fill brightens on hover; when
/// the kind is not available the chip is disabled, unfilled and outlined, with its icon and name in the disabled ink.
/// </summary>
internal sealed class TrayChip : PlainButton
{
    private readonly bool _isAvailable;
    private readonly CapsuleShape _fill = new();

    public TrayChip(SharedEventKind kind, string title, bool isAvailable)
    {
        _isAvailable = isAvailable;
        Height = 40;
        var grid = new Grid();
        grid.Children.Add(_fill);
        if (!isAvailable)
            grid.Children.Add(new CapsuleShape { Stroke = WebPaint.Brush(Web.Hairline(0.08)), StrokeThickness = 1 });

        var content = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Padding = new Thickness(TrayChips.LayerPadding, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var tile = new Grid { Width = 28, Height = 28 };
        if (isAvailable) tile.Children.Add(new CircleShape
        {
            Fill = WebPaint.Brush(Shared.AccentTint.Icon.OnLight(LightTokens.Accent.WithAlpha(0.18)))
        });
        tile.Children.Add(new IconView(kind == SharedEventKind.Timer ? TaltenorIcon.EventsTimer : TaltenorIcon.EventsPoll, 15)
        {
            Token = isAvailable ? Web.Accent200.OnLight(LightTokens.Accent) : Shared.Text.Disabled,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(tile);
        var label = WebSurfaces.Text(title, MacFace.Body, 13, isAvailable ? Web.Ink : Shared.Text.Disabled, 500);
        label.VerticalAlignment = VerticalAlignment.Center;
        // The button carries the name; the label itself stays out of the automation tree.
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
        content.Children.Add(label);
        grid.Children.Add(content);
        var focus = new CapsuleShape();
        grid.Children.Add(focus);
        // Radius 20 is half the 40-pixel height, so the ring follows the capsule.
        _ = new FocusRing(this, focus, 20, Shared.Accent);
        Content = grid;
        // An unavailable chip is disabled, so it never raises Click.
        IsEnabled = isAvailable;
        AutomationProperties.SetName(this, title);
        // Paints the initial fill before any state change arrives.
        OnStateChanged(false);
    }

    protected override void OnStateChanged(bool animate)
    {
        // Unavailable chips stay unfilled even while hovered.
        _fill.SetFillColor(!_isAvailable ? Web.Clear
            : IsHovered ? Shared.Island.Control.OnLight(LightTokens.Elevated)
            : Shared.Tray.Chip.OnLight(LightTokens.SurfaceCardEmpty), 0);
    }
}

/// <summary>
/// The tray's round back button: a left arrow over a circle that fills only while hovered, with a circular focus ring.
/// Its localized name serves as both automation name and tooltip.
/// </summary>
internal sealed class TrayBackButton : PlainButton
{
    private readonly CircleShape _fill = new();

    public TrayBackButton(Localization l)
    {
        const double Size = 36;
        Width = Height = Size;
        var grid = new Grid();
        grid.Children.Add(_fill);
        grid.Children.Add(new IconView(TaltenorIcon.ArrowLeft, 16)
        {
            Token = Shared.Text.Secondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        var focus = new CircleShape();
        grid.Children.Add(focus);
        // Half of the 36-pixel size, so the ring is a circle.
        _ = new FocusRing(this, focus, Size / 2, Shared.Accent);
        Content = grid;
        var label = l["room.events.back"];
        AutomationProperties.SetName(this, label);
        ToolTipService.SetToolTip(this, label);
    }

    protected override void OnStateChanged(bool animate)
    {
        _fill.SetFillColor(IsHovered ? Shared.Tray.Line.OnLight(Web.InkAlpha(0.1)) : Web.Clear, 0);
    }
}
/// <summary>
/// The tray's primary start button: a rounded rectangle filled deep indigo (lighter while hovered and not starting),
/// with its title in white. When the event cannot start the fill and text switch to their disabled tones; the button
/// is enabled only while it can start and is not already starting.
/// </summary>
internal sealed class TrayStartButton : PlainButton
{
    private readonly Microsoft.UI.Xaml.Controls.TextBlock _text;
    private readonly ContinuousRectangle _fill = new() { Radius = 13 };
    private bool _canStart, _isStarting;

    public TrayStartButton(string title)
    {
        Height = 36;
        var grid = new Grid();
        grid.Children.Add(_fill);
        _text = WebSurfaces.Text(title, MacFace.Body, 13, Shared.White, 500);
        // No trimming, so the title is always shown in full.
        _text.TextTrimming = TextTrimming.None;
        _text.Margin = new Thickness(14, 0, 14, 0);
        _text.VerticalAlignment = VerticalAlignment.Center;
        // The button carries the name; the text itself stays out of the automation tree.
        AutomationProperties.SetAccessibilityView(_text, AccessibilityView.Raw);
        grid.Children.Add(_text);
        var focus = new ContinuousRectangle();
        grid.Children.Add(focus);
        // Radius 13 matches the fill's corner radius.
        _ = new FocusRing(this, focus, 13, Shared.Accent);
        Content = grid;
        AutomationProperties.SetName(this, title);
    }

    public void Set(bool canStart, bool isStarting)
    {
        _canStart = canStart;
        _isStarting = isStarting;
        // Also disabled while starting, so a second press cannot start the event again.
        IsEnabled = canStart && !isStarting;
        // Repainted here because these flags do not change the hover or press state that would
        // otherwise trigger a repaint.
        OnStateChanged(false);
    }

    protected override void OnStateChanged(bool animate)
    {
        // The text stays white while starting; only being unable to start turns it grey.
        _text.Foreground = WebPaint.Brush(_canStart ? Shared.White : Shared.Text.Disabled);
        // Hover lightens the fill only when not starting, so a start in flight keeps the base
        // fill.
        _fill.SetFillColor(!_canStart ? Shared.Island.ControlOff.OnLight(LightTokens.Hover)
            : IsHovered && !_isStarting ? Shared.DeepIndigo.Light
            : Shared.DeepIndigo.Base, 0);
    }
}
