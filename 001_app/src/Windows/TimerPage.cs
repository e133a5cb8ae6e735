/*
 * Builds a horizontal timer setup row: a back button, minus and plus steppers around an mm:ss
 * field, a divider and a start button. Every edit replaces EventsTrayModel.Field with the result
 * of Field.Reduced(action), whether it comes from a step, a focus change or a click. Model changes
 * (only while the row is loaded) and focus-visibility changes drive Refresh, which redraws both
 * parts, the field ring and the start button. Starting is gated by Field.CanStart and by the
 * _isStarting flag the owner sets through SetStarting, then handed to the onStart callback. The
 * field and the divider supply their own automation peers.
 */
namespace Taltenor.App.Windows;

using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

// The timer setup page (Figma).
internal sealed class TimerSetupView : StackPanel
{
    /// <summary>
    /// Applied equally on all four sides of the row.
    /// </summary>
    public const double LayerPadding = 6;

    private readonly EventsTrayModel _model;
    private readonly Action _onStart;
    private readonly TrayBackButton _back;
    private readonly StepButton _less;
    private readonly StepButton _more;
    private readonly MmssFieldView _field;
    private readonly TrayStartButton _start;
    /// <summary>
    /// Mirrors the owner's in-progress start. While it is true, Start ignores requests, and Refresh
    /// passes it to the start button.
    /// </summary>
    private bool _isStarting;

    public TimerSetupView(
        EventsTrayModel model,
        Localization l,
        Action onStart,
        bool isStarting
    )
    {
        (_model, _onStart, _isStarting) = (model, onStart, isStarting);
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        Padding = new Thickness(LayerPadding);

        _back = new TrayBackButton(l) { VerticalAlignment = VerticalAlignment.Center };
        _back.Click += (_, _) => _model.Back();
        // Each stepper calls Step with -1 or +1, which becomes a Nudge action on the field.
        _less = new StepButton(TaltenorIcon.Minus, l["room.events.less"], () => Step(-1))
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The field gets Start as its return callback, so a return from a part passes through the
        // same CanStart and _isStarting gate as the start button.
        _field = new MmssFieldView(model, l, Start);
        _more = new StepButton(TaltenorIcon.Plus, l["room.events.more"], () => Step(1))
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        _start = new TrayStartButton(l["room.events.startTimer"])
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        _start.Click += (_, _) => Start();
        Children.Add(_back);
        Children.Add(_less);
        Children.Add(_field);
        Children.Add(_more);
        Children.Add(new TrayDivider());
        Children.Add(_start);

        // Refreshes once so the start button is correct before any model change. The handler is
        // attached on Loaded and removed on Unloaded, so an unloaded row neither updates nor stays
        // referenced by the model's event.
        Refresh();
        Loaded += (_, _) => _model.PropertyChanged += OnModelChanged;
        Unloaded += (_, _) => _model.PropertyChanged -= OnModelChanged;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only Field changes affect this row; other model properties are ignored.
        if (args.PropertyName == nameof(EventsTrayModel.Field))
            Refresh();
    }

    private void Refresh()
    {
        _field.Refresh();
        _start.Set(_model.Field.CanStart, _isStarting);
    }

    public void SetStarting(bool isStarting)
    {
        _isStarting = isStarting;
        Refresh();
    }

    /// <summary>
    /// When false, no control in the row, including the two field parts, takes part in tab
    /// navigation.
    /// </summary>
    public void SetActive(bool active)
    {
        _back.IsTabStop = active;
        _less.IsTabStop = active;
        _more.IsTabStop = active;
        _start.IsTabStop = active;
        _field.SetActive(active);
    }

    public void FocusMinutesQuietly() => _field.FocusMinutesQuietly();

    /// <summary>
    /// Computes a new field value from the current one and assigns it back to the model instead of
    /// changing the current value in place.
    /// </summary>
    private void Step(int direction) =>
        _model.Field = _model.Field.Reduced(new MmssField.Action.Nudge(direction));

    private void Start()
    {
        // Empty (or already starting): nothing to send.
        if (!_model.Field.CanStart || _isStarting)
            return;

        _onStart();
    }
}

// 1px 24pt divider.
internal sealed class TrayDivider : Grid
{
    public TrayDivider()
    {
        // Width 1 plus 2 of margin on each side makes the divider take 5 horizontally, on top of
        // the row's 6 spacing on each side.
        Width = 1;
        Height = 24;
        Margin = new Thickness(2, 0, 2, 0);
        VerticalAlignment = VerticalAlignment.Center;
        Background = WebPaint.Brush(Tokens.Colors.Tray.Line.OnLight(Web.InkAlpha(0.035)));
    }

    // Decorative; one narration per row.
    protected override AutomationPeer OnCreateAutomationPeer() => new DividerPeer(this);

    /// <summary>
    /// The peer reports the divider as a Custom control element that is not a content element, so
    /// it appears in the control view but not the content view.
    /// </summary>
    private sealed class DividerPeer : FrameworkElementAutomationPeer
    {
        public DividerPeer(TrayDivider owner)
            : base(owner) { }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Custom;

        protected override string GetClassNameCore() => "TrayDivider";

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => false;
    }
}

// The mm:ss field.
internal sealed class MmssFieldView : Grid
{
    private readonly EventsTrayModel _model;
    private readonly Localization _l;
    private readonly Action _onReturn;
    private readonly MmssPart _minutes;
    private readonly MmssPart _seconds;
    /// <summary>
    /// The topmost layer. Its stroke color and thickness are the field's editing indicator, set in
    /// Refresh.
    /// </summary>
    private readonly ContinuousRectangle _ring = new() { Radius = 12 };
    /// <summary>
    /// Set by FocusMinutesQuietly and cleared by the next PartFocused or PartClicked, so a quiet
    /// focus selects no part.
    /// </summary>
    private bool _quietFocus;
    /// <summary>
    /// A fixed width with trimming off and centred text gives the colon a column that does not
    /// depend on the measured glyph width.
    /// </summary>
    private const double ColonWidth = 4.27;

    public MmssFieldView(EventsTrayModel model, Localization l, Action onReturn)
    {
        _model = model;
        _l = l;
        _onReturn = onReturn;
        Height = 40;
        VerticalAlignment = VerticalAlignment.Center;

        // The input surface.
        Children.Add(
            new ContinuousRectangle
            {
                Radius = 12,
                Fill = WebPaint.Brush(Tokens.Colors.Elevated),
            }
        );

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _minutes = new MmssPart(MmssField.Part.Minutes, l["room.events.minutes"], this);
        _seconds = new MmssPart(MmssField.Part.Seconds, l["room.events.seconds"], this);
        var colon = WebSurfaces.Text(":", MacFace.Body, 18, Tokens.Colors.Text.Muted, 600);
        colon.TextTrimming = TextTrimming.None;
        colon.TextAlignment = TextAlignment.Center;
        colon.Width = ColonWidth;
        colon.Margin = new Thickness(1, 0, 1, 0);
        colon.VerticalAlignment = VerticalAlignment.Center;
        // The focusable parts name themselves on the field.
        AutomationProperties.SetAccessibilityView(
            colon,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw
        );
        content.Children.Add(_minutes);
        content.Children.Add(colon);
        content.Children.Add(_seconds);
        Children.Add(content);
        Children.Add(_ring);

        // Don't leave a pointer-focused field showing keyboard emphasis.
        FocusVisibility.Shared.PropertyChanged += OnVisibilityChanged;
        Unloaded += (_, _) =>
            FocusVisibility.Shared.PropertyChanged -= OnVisibilityChanged;

        Refresh();
    }

    private void OnVisibilityChanged(object? sender, PropertyChangedEventArgs args) =>
        Refresh();

    /// <summary>
    /// Reads and writes the model's field directly, so this view keeps no copy that could go stale.
    /// </summary>
    internal MmssField Field
    {
        get => _model.Field;
        set => _model.Field = value;
    }

    /// <summary>
    /// True for any focus state on either part, including programmatic and pointer focus.
    /// </summary>
    private bool HasFocus =>
        _minutes.FocusState != FocusState.Unfocused
        || _seconds.FocusState != FocusState.Unfocused;

    public void Refresh()
    {
        _minutes.Show(
            MmssField.Format(Field.Minutes),
            Field.CanStart,
            selected: Field.Selected == MmssField.Part.Minutes
        );
        _seconds.Show(
            MmssField.Format(Field.Seconds),
            Field.CanStart,
            selected: Field.Selected == MmssField.Part.Seconds
        );

        // One visual answer to "which part am I editing?": the selected
        // segment plus the field ring, accent and heavier, even before the
        // keyboard arrives.
        bool editing = Field.Selected is not null || (HasFocus && FocusVisibility.Shared.IsKeyboardDriven);
        _ring.Stroke = WebPaint.Brush(
            editing
                ? Tokens.Colors.Accent
                : Tokens.Colors.Tray.Chip.OnLight(Web.InkAlpha(0.06))
        );
        _ring.StrokeThickness = editing ? 1.5 : 1;

        // After a step the acting button leaves the tree; hand the new part
        // its pending keyboard focus so repeated adjustment never stalls.
        if (HasFocus && Field.Selected is { } owner)
        {
            var target = owner == MmssField.Part.Minutes ? _minutes : _seconds;
            if (target.FocusState == FocusState.Unfocused)
            {
                // Deferred to the dispatcher, and the condition is re-checked when it runs, so
                // focus moved elsewhere in the meantime is not pulled back into the field.
                DispatcherQueue.TryEnqueue(() =>
                {
                    if (HasFocus && target.FocusState == FocusState.Unfocused)
                        target.Focus(FocusState.Keyboard);
                });
            }
        }
    }

    public void SetActive(bool active)
    {
        _minutes.IsTabStop = active;
        _seconds.IsTabStop = active;
    }

    /// <summary>
    /// The flag is set before focusing so the PartFocused that follows takes the quiet path.
    /// Programmatic focus is used rather than keyboard focus.
    /// </summary>
    public void FocusMinutesQuietly()
    {
        _quietFocus = true;
        _minutes.Focus(FocusState.Programmatic);
    }

    // Gaining focus is how a new part becomes selected. The quiet focus taken
    // on room entry highlights nothing, and the click that received it
    // selects explicitly.
    internal void PartFocused(MmssField.Part part)
    {
        // Quiet path: it consumes the flag and redraws without changing the selection, so entering
        // the room highlights nothing.
        if (_quietFocus)
        {
            _quietFocus = false;
            Refresh();
            return;
        }

        // This skips the model assignment when the part is already selected, so refocusing the
        // selected part causes no redundant field change.
        if (_model.Field.Selected != part)
            _model.Field = _model.Field.Reduced(new MmssField.Action.Select(part));
        Refresh();
    }

    /// <summary>
    /// This selects the part unconditionally and clears any pending quiet focus, then moves pointer
    /// focus to it. When that focus reaches PartFocused, the part is already selected, so only a
    /// redraw follows.
    /// </summary>
    internal void PartClicked(MmssField.Part part)
    {
        _model.Field = _model.Field.Reduced(new MmssField.Action.Select(part));
        _quietFocus = false;
        (part == MmssField.Part.Minutes ? (Control)_minutes : _seconds).Focus(
            FocusState.Pointer
        );
    }

    internal void Return() => _onReturn();

    // The field is one control to assistive technology.
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new FieldPeer(this);

    /// <summary>
    /// Presents the whole field as a single Group whose name comes from the localized length
    /// string, rather than as separate parts.
    /// </summary>
    private sealed class FieldPeer : FrameworkElementAutomationPeer
    {
        private readonly MmssFieldView _owner;

        public FieldPeer(MmssFieldView owner)
            : base(owner)
        {
            _owner = owner;
        }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Group;

        protected override string GetNameCore() => _owner._l["room.events.length"];

        protected override string GetClassNameCore() => "MmssFieldView";

        protected override bool IsControlElementCore() => true;
    }
}
