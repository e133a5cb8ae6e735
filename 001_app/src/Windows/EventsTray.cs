using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media;

namespace Taltenor.App.Windows;

/// <summary>One of the tray's faces — the chips, the timer setup or the poll setup.</summary>
internal sealed class TrayLayer : Grid
{
    public TrayLayer(FrameworkElement content)
    {
        // The content is kept so the tray can reach the view's own methods by type.
        Content = content;
        Children.Add(content);
    }

    public FrameworkElement Content { get; }
}

/// <summary>
/// The events tray above its button: a panel with a notch under it that shows the launcher chips, or the
/// timer or poll setup, morphing its size between them. Its size is reported through <see cref="OnSize"/>.
/// </summary>
internal sealed class EventsTray : Grid
{
    private readonly EventsTrayModel _model;
    private readonly Localization _l;
    private readonly Action _onStartTimer;
    private readonly Action _onStartPoll;
    private readonly Func<double> _windowWidth;
    private readonly ContinuousRectangle _panel = new() { Radius = 16 };
    private readonly TrayLayers _layers = new();
    private readonly TranslateTransform _shift = new();
    private readonly TrayLayer _chips;
    private TrayLayer? _timer;
    private TrayLayer? _poll;
    private bool _isStartingTimer;
    private bool _isStartingPoll;
    private int _setupSerial;

    public EventsTray(EventsTrayModel model, Localization l, Action<SharedEventKind> onChip, Action onStartTimer,
        Action onStartPoll, Func<double> windowWidth, bool isStartingTimer, bool isStartingPoll, bool introduce)
    {
        _model = model;
        _l = l;
        _onStartTimer = onStartTimer;
        _onStartPoll = onStartPoll;
        _windowWidth = windowWidth;
        _isStartingTimer = isStartingTimer;
        _isStartingPoll = isStartingPoll;
        // Seeded from the model, so the first Show does not treat the setup as new.
        _setupSerial = model.SetupSerial;
        _panel.Fill = WebPaint.Brush(Web.BgSurface.Opacity(0.98));
        _panel.ShapeShadow = new ShadowSpec(Web.Shadow(0.4), 12, 0, 8);
        // The shift is a render transform, so it moves the panel and layers sideways without
        // changing the tray's layout size.
        var body = new Grid { RenderTransform = _shift };
        body.Children.Add(_panel);
        body.Children.Add(_layers);
        Children.Add(body);
        _chips = new TrayLayer(new TrayChips(l, onChip));
        AutomationProperties.SetName(this, l["room.events.start"]);
        // Passed on as animate. With no layer shown yet, TrayLayers shows the first layer without
        // morphing either way.
        Show(animate: introduce);
        SizeChanged += (_, args) => OnSize?.Invoke(args.NewSize);
        Loaded += (_, _) => _model.PropertyChanged += OnModelChanged;
        Unloaded += (_, _) => _model.PropertyChanged -= OnModelChanged;
    }

    /// <summary>Told the tray's size each time it changes.</summary>
    public Action<Size>? OnSize { get; set; }

    /// <summary>The width of the panel itself, without the notch.</summary>
    public double PanelWidth => _layers.ActualWidth > 0 ? _layers.ActualWidth : _layers.Target.Width;

    /// <summary>How far the panel is moved sideways off its button, to stay inside the window.</summary>
    public double Shift
    {
        get => _shift.X;
        set => _shift.X = value;
    }

    /// <summary>Whether a point, in the tray's own space, falls on the panel (where it is shifted to).</summary>
    public bool Contains(Point point) =>
        point.X >= Shift && point.X <= Shift + PanelWidth && point.Y >= 0 && point.Y <= ActualHeight;

    public static bool IsAvailable(SharedEventKind kind) => EventsTrayRules.IsAvailable(kind);

    /// <summary>Whether a timer or poll is being started: their Start buttons spin meanwhile.</summary>
    public void SetStarting(bool isStartingTimer, bool isStartingPoll)
    {
        _isStartingTimer = isStartingTimer;
        _isStartingPoll = isStartingPoll;
        (_timer?.Content as TimerSetupView)?.SetStarting(isStartingTimer);
        (_poll?.Content as PollSetupView)?.SetStarting(isStartingPoll);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null name means all properties changed, so the tray refreshes then as well.
        if (args.PropertyName is nameof(EventsTrayModel.Content) or nameof(EventsTrayModel.SetupSerial) or null)
            Show(animate: true);
        else if (args.PropertyName == nameof(EventsTrayModel.FocusChipsSerial) && _model.ReturnTo is { } kind)
            (_chips.Content as TrayChips)?.Focus(kind);
    }

    private void Show(bool animate)
    {
        // A changed SetupSerial rebuilds the setup view, dropping what was typed. Otherwise the
        // existing view is reused with its entries.
        bool fresh = _model.SetupSerial != _setupSerial;
        _setupSerial = _model.SetupSerial;
        TrayLayer layer = _model.Content switch
        {
            EventsTrayModel.TrayContent.Timer => _timer = fresh || _timer is null
                ? new TrayLayer(new TimerSetupView(_model, _l, _onStartTimer, _isStartingTimer))
                : _timer,
            EventsTrayModel.TrayContent.Poll => _poll = fresh || _poll is null
                ? new TrayLayer(new PollSetupView(_model, _l, _onStartPoll, _isStartingPoll, _windowWidth()))
                : _poll,
            _ => _chips,
        };
        // The layers panel holds only the layer being shown.
        if (!_layers.Children.Contains(layer))
        {
            _layers.Children.Clear();
            _layers.Children.Add(layer);
        }
        _layers.Show(layer, animate, toChips: ReferenceEquals(layer, _chips));
        (_chips.Content as TrayChips)?.SetActive(ReferenceEquals(layer, _chips));
        (_timer?.Content as TimerSetupView)?.SetActive(ReferenceEquals(layer, _timer));
        // Queued so the minutes field is focused after this pass, once the new layer is in the
        // tree.
        if (ReferenceEquals(layer, _timer)) DispatcherQueue?.TryEnqueue(() => (_timer?.Content as TimerSetupView)?.FocusMinutesQuietly());
    }
}
