/*
 * A templated button whose six dependency properties, together with Icon, Magnified and
 * AccessibleLabel, each call Refresh(false) when they change; hovering calls Refresh(true). The
 * template parts are looked up in OnApplyTemplate and are null until then, so the handlers that
 * touch them return early before the template is applied. Pressing animates the scale part, and a
 * click raises Pressed only when the button isn't loading. While it spins, the automation peer
 * reports it as a progress bar and offers no patterns.
 */
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Observation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

using Color = Windows.UI.Color;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A text button on Taltenor's web control scale, in several variants and three sizes.
///
/// Hovering lifts the fill, and a press scales the button to 0.95. While loading it can show an
/// indeterminate spinner in place of its icon.
/// </summary>
public sealed partial class WebButton : Button
{
    public static readonly WindowsWords Working =
        new("windowsApp.controls.working", "Working");

    /// <summary>
    /// The change callback on every registered property runs Refresh(false).
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(WebButton),
            new PropertyMetadata("", (d, _) => ((WebButton)d).Refresh(false)));

    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(WebButtonVariant), typeof(WebButton),
            new PropertyMetadata(WebButtonVariant.Primary, (d, _) => ((WebButton)d).Refresh(false)));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(WebControlSize), typeof(WebButton),
            new PropertyMetadata(WebControlSize.Md, (d, _) => ((WebButton)d).Refresh(false)));

    public static readonly DependencyProperty FillsWidthProperty =
        DependencyProperty.Register(nameof(FillsWidth), typeof(bool), typeof(WebButton),
            new PropertyMetadata(false, (d, _) => ((WebButton)d).Refresh(false)));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(WebButton),
            new PropertyMetadata(false, (d, _) => ((WebButton)d).Refresh(false)));

    public static readonly DependencyProperty SpinsWhileLoadingProperty =
        DependencyProperty.Register(nameof(SpinsWhileLoading), typeof(bool), typeof(WebButton),
            new PropertyMetadata(false, (d, _) => ((WebButton)d).Refresh(false)));

    /// <summary>
    /// These are assigned in OnApplyTemplate; the null-forgiving initial values hold only until the
    /// template is applied.
    /// </summary>
    private ContinuousRectangle _fill = null!;
    private TextBlock _label = null!;
    private StackPanel _content = null!;
    private Grid _icon = null!;
    private IconView? _glyph;
    /// <summary>
    /// Records what the icon slot currently holds, which is "spinner", "icon:" followed by the
    /// icon, or null. RefreshIcon rebuilds the children only when this changes.
    /// </summary>
    private string? _glyphName;
    private ScaleTransform _scale = null!;
    private FocusRing _ring = null!;
    private readonly SolidColorBrush _textBrush = new();
    private bool _isHovered;
    /// <summary>
    /// The IsPressed value last animated for, so that a repeated callback with the same value
    /// doesn't restart the animation.
    /// </summary>
    private bool _wasPressed;
    private TaltenorIcon? _controlIcon;
    private (double X, double Y, double Scale)? _magnified;
    private string? _accessibleLabel;
    /// <summary>
    /// Set once, so that a template applied more than once subscribes to theme changes only once.
    /// </summary>
    private bool _followsTheme;

    public WebButton()
    {
        DefaultStyleKey = typeof(WebButton);
        IsEnabledChanged += (_, _) => Refresh(false);
        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        // Losing the pointer any other way - the window deactivating, a modal taking over, the
        // control leaving the view - must not leave the button looking hovered with no pointer left.
        PointerCanceled += (_, _) => SetHovered(false);
        PointerCaptureLost += (_, _) => SetHovered(false);
        // Button has no pressed event, so the change to IsPressedProperty is observed directly.
        RegisterPropertyChangedCallback(IsPressedProperty, (_, _) => OnPressedChanged());
        // The Click event itself still fires while loading; only Pressed is held back.
        Click += (_, _) => { if (!IsLoading) Pressed?.Invoke(); };
        // FocusRing draws the focus visual instead, offset 4px outside the fill.
        UseSystemFocusVisuals = false;
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public WebButtonVariant Variant { get => (WebButtonVariant)GetValue(VariantProperty); set => SetValue(VariantProperty, value); }
    public WebControlSize Size { get => (WebControlSize)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public bool FillsWidth { get => (bool)GetValue(FillsWidthProperty); set => SetValue(FillsWidthProperty, value); }
    public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
    public bool SpinsWhileLoading { get => (bool)GetValue(SpinsWhileLoadingProperty); set => SetValue(SpinsWhileLoadingProperty, value); }
    /// <summary>
    /// Loading alone does not spin; SpinsWhileLoading must also be set.
    /// </summary>
    private bool IsSpinning => IsLoading && SpinsWhileLoading;

    /// <summary>An icon that can stand alone, with no label.</summary>
    public TaltenorIcon? Icon { get => _controlIcon; set { _controlIcon = value; Refresh(false); } }

    /// <summary>Whether this button manages a panel. Null - the default - marks it as a plain button.</summary>
    public bool? IsExpanded { get => _expanded.Value; set => _expanded.Set(this, value); }
    /// <summary>
    /// The same instance is handed to the automation peer, so the property and the peer read one
    /// shared state.
    /// </summary>
    private readonly ExpandedState _expanded = new();

    public Localization? Localization { get; set; }

    public (double X, double Y, double Scale)? Magnified
    { get => _magnified; set { _magnified = value; Refresh(false); } }

    public string? AccessibleLabel { get => _accessibleLabel; set { _accessibleLabel = value; Refresh(false); } }

    public event Action? Pressed;

    private bool IsEffectivelyEnabled => IsEnabled && !IsLoading;

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _fill = (ContinuousRectangle)GetTemplateChild("PART_Fill");
        _label = (TextBlock)GetTemplateChild("PART_Label");
        _content = (StackPanel)GetTemplateChild("PART_Content");
        _icon = (Grid)GetTemplateChild("PART_Icon");
        _scale = (ScaleTransform)GetTemplateChild("PART_Scale");
        _label.Foreground = _textBrush;
        // The ring's radius is the size's corner radius, to which FocusRing adds 4. For example,
        // Md gives 13 and then 17.
        _ring = new FocusRing(this, (ContinuousRectangle)GetTemplateChild("PART_Ring"),
                              Size.Radius(), Variant.Ring());
        // Runs only after every part is in place, so the refresh can reach them all.
        Refresh(false);
        if (!_followsTheme) { _followsTheme = true; AppTheme.Follow(this, () => Refresh(false)); }
    }

    private void SetHovered(bool hovering)
    {
        // Enter, exit, cancel and capture-lost events can arrive in succession, and a value that
        // hasn't changed causes no refresh.
        if (_isHovered == hovering) return;
        _isHovered = hovering;
        Refresh(true);
    }

    private void OnPressedChanged()
    {
        // Returns before the template is applied, since _scale is still null then. A press
        // animates to 0.95 and a release back to 1, each over 0.1.
        if (_scale is null || IsPressed == _wasPressed) return;
        _wasPressed = IsPressed;
        WebPaint.AnimateScale(_scale, IsPressed ? 0.95 : 1, 0.1);
    }

    /// <summary>
    /// The icon slot holds either the spinner, the icon, or nothing. Collapsed - not merely clear - so
    /// a labelled button is never wider than its words.
    /// </summary>
    private void RefreshIcon(double side, Color foreground, double duration)
    {
        if (_icon is null) return;
        // The spinner takes precedence. A loading button that doesn't spin still shows its icon,
        // and a button with neither shows nothing.
        var wanted = IsSpinning ? "spinner" : _controlIcon is { } icon ? $"icon:{icon}" : null;
        if (wanted != _glyphName)
        {
            _glyphName = wanted;
            // The glyph reference is cleared together with the children, so that a removed glyph
            // is never recoloured below.
            _icon.Children.Clear();
            _glyph = null;
            if (IsSpinning) _icon.Children.Add(new MiniSpinner());
            else if (_controlIcon is { } raw)
            {
                _glyph = new IconView(raw, side) { Color = foreground };
                _icon.Children.Add(_glyph);
            }
        }
        // Size and visibility are applied on every call, even when the content hasn't changed, so
        // that a change of size alone still resizes the slot.
        _icon.Width = side;
        _icon.Height = side;
        _icon.Visibility = wanted is null ? Visibility.Collapsed : Visibility.Visible;
        // The spinner leaves _glyph null, so only an icon is resized and recoloured.
        if (_glyph is not null) { _glyph.Size = side; _glyph.AnimateColor(foreground, duration); }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new WebButtonPeer(this);

    private sealed class WebButtonPeer(WebButton owner) : ExpandableButtonPeer(owner, owner._expanded)
    {
        /// <summary>
        /// While spinning, the button is reported as a progress bar, and every pattern request
        /// returns null, so assistive tools find no way to invoke or expand it.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            owner.IsSpinning ? AutomationControlType.ProgressBar : base.GetAutomationControlTypeCore();

        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            owner.IsSpinning ? null : base.GetPatternCore(patternInterface);
    }
}
