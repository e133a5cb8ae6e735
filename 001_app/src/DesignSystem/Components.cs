/*
 * A labeled WinUI text input is built here from a vertical stack holding a label, a 40-pixel box
 * and a footer message. The box layers a rounded background, the editable field, a placeholder
 * created on demand, and a ring that shows focus or error. Every property setter, field event and
 * enabled change ends in Refresh, which recomputes visibility, colors, ring stroke and automation
 * text from the current state. Setting IsSecure swaps a TextBox for a PasswordBox in the same
 * child slot, and the new field is seeded with the current text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

public sealed class WebInput : UserControl
{
    private readonly StackPanel _stack = new() { Spacing = 6 };
    private readonly TextBlock _label = new() { TextWrapping = TextWrapping.NoWrap, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Grid _box = new() { Height = 40 };
    private readonly ContinuousRectangle _background = new() { Radius = 14 };
    /// <summary>
    /// Added to the box last, so the ring draws above the field and the placeholder.
    /// </summary>
    private readonly ContinuousRectangle _ring = new() { Radius = 14 };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
    private TextBlock? _placeholder;
    /// <summary>
    /// Replaced whenever IsSecure changes, so a control obtained earlier through Field is detached
    /// from the box afterwards.
    /// </summary>
    private Control _field;
    /// <summary>
    /// Mirrors the field's content and seeds each new field from MakeField. Refresh reads it to
    /// decide whether the placeholder shows.
    /// </summary>
    private string _text = "";
    private bool _isFocused;
    private bool _isSecure;
    private string? _label_ = default!;
    private string? _placeholder_ = "";
    private string? _helper, _error;

    public WebInput()
    {
        TaltenorFont.Apply(_label, MacFace.Ui, 14, 500);
        _label.Foreground = WebPaint.Brush(Web.InkSubtle);
        _background.Fill = WebPaint.Brush(Web.BgElevated);
        TaltenorFont.Apply(_message, MacFace.Ui, 12);
        _box.Children.Add(_background);
        _field = MakeField(secure: false);
        _box.Children.Add(_field);
        _box.Children.Add(_ring);
        _stack.Children.Add(_label);
        _stack.Children.Add(_box);
        _stack.Children.Add(_message);
        Content = _stack;
        // The inner field takes keyboard focus, not this wrapper.
        IsTabStop = false;
        IsEnabledChanged += (_, _) => Refresh();
        Refresh();
    }

    public event Action? Submitted;
    public event Action? FocusLost;
    public event Action? Escaped;
    public event Action<string>? TextChanged;

    public string? Label { get => _label_; set { _label_ = value; Refresh(); } }
    public string? Placeholder { get => _placeholder_; set { _placeholder_ = value; Refresh(); } }
    public string? HelperText { get => _helper; set { _helper = value; Refresh(); } }
    public string? ErrorText { get => _error; set { _error = value; Refresh(); } }

    public bool IsSecure
    {
        get => _isSecure;
        set
        {
            if (_isSecure == value) return;
            _isSecure = value;

            // Reinserting at the old index keeps the field above the background and below the
            // placeholder and ring.
            int index = _box.Children.IndexOf(_field);
            _box.Children.RemoveAt(index);
            _field = MakeField(value);
            _box.Children.Insert(index, _field);
            Refresh();
        }
    }

    public string Text
    {
        get => _text;
        set
        {
            // Writing the field below fires its change event, which reaches Edited. Edited finds
            // _text already equal and returns, so TextChanged is not raised for programmatic sets.
            if (_text == value) return;
            _text = value;

            if (_field is TextBox textBox && textBox.Text != value) textBox.Text = value;

            if (_field is PasswordBox passwordBox && passwordBox.Password != value) passwordBox.Password = value;

            Refresh();
        }
    }

    public Control Field => _field;

    private bool HasError => !string.IsNullOrEmpty(ErrorText);

    /// <summary>
    /// Only subscribes to Loaded, so it must be called before the control loads, and each call adds
    /// another handler. Enqueuing defers the focus call until after the Loaded handler returns.
    /// </summary>
    public void FocusOnAppear() =>
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => _field.Focus(FocusState.Programmatic));

    /// <summary>
    /// The wrapper exposes no peer of its own. Refresh puts the automation name and help text on
    /// the inner field instead.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => null!;

    private Control MakeField(bool secure)
    {
        Control field;

        if (secure)
        {
            PasswordBox box = new()
            {
                Style = (Style)Application.Current.Resources["WebInputPasswordBox"],
                Password = _text
            };
            box.PasswordChanged += (_, _) => Edited(box.Password);
            field = box;
        }
        else
        {
            TextBox box = new()
            {
                Style = (Style)Application.Current.Resources["WebInputTextBox"],
                Text = _text
            };
            box.TextChanged += (_, _) => Edited(box.Text);
            field = box;
        }

        (double height, double offset) = TaltenorFont.MacLine(MacFace.Ui, 14);
        // Centers the line box in the 40-pixel height, then shifts by the line offset minus the
        // font ascent. For example, height 18, offset 3 and ascent 13 give top = 11 + 3 - 13 = 1.
        double top = (40 - height) / 2 + offset - TaltenorFont.NunitoAscent(14);

        field.Padding = new Thickness(12, top, 12, 0);
        field.FontFamily = TaltenorFont.Family;
        field.FontSize = 14;
        field.FontWeight = TaltenorFont.Weight(400);
        field.VerticalAlignment = VerticalAlignment.Stretch;
        field.GotFocus += (_, _) => SetFocused(true);
        field.LostFocus += (_, _) => { SetFocused(false); FocusLost?.Invoke(); };
        field.KeyDown += OnKey;
        return field;
    }

    private void OnKey(object sender, KeyRoutedEventArgs args)
    {
        // Enter is always marked handled, even with no Submitted subscriber. Escape is handled
        // only when something listens, so otherwise it keeps routing.
        if (args.Key == global::Windows.System.VirtualKey.Enter)
        {
            Submitted?.Invoke();
            args.Handled = true;
            return;
        }

        if (args.Key == global::Windows.System.VirtualKey.Escape && Escaped is not null)
        {
            Escaped();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Only user edits raise TextChanged.
    /// </summary>
    private void Edited(string text)
    {
        if (_text == text) return;
        _text = text;
        Refresh();
        TextChanged?.Invoke(text);
    }

    private void SetFocused(bool focused)
    {
        if (_isFocused == focused) return;
        _isFocused = focused;
        Refresh();
    }

    private void Refresh()
    {
        _label.Text = Label ?? "";
        _label.Visibility = Label is null ? Visibility.Collapsed : Visibility.Visible;
        // An error outranks focus, choosing danger over accent. With neither, there is no stroke
        // and the thickness is 0.
        TaltenorColor? stroke = HasError ? Tokens.Colors.Danger : _isFocused ? Tokens.Colors.Accent : null;
        _ring.Stroke = stroke is { } color ? WebPaint.Brush(color) : null;
        _ring.StrokeThickness = stroke is null ? 0 : 2;
        _field.Foreground = WebPaint.Brush(IsEnabled ? Web.Ink : Web.Ink.Opacity(0.75));

        bool showPlaceholder = !string.IsNullOrEmpty(Placeholder) && _text.Length == 0;

        // The placeholder is created only the first time it is needed, just below the ring. After
        // that it is only updated and hidden, never removed.
        if (showPlaceholder && _placeholder is null)
        {
            _placeholder = WebSurfaces.Placeholder(Placeholder!, 14);
            _placeholder.Margin = new Thickness(12, 0, 12, 0);
            _box.Children.Insert(_box.Children.IndexOf(_ring), _placeholder);
        }

        if (_placeholder is not null)
        {
            _placeholder.Text = Placeholder;
            _placeholder.Visibility = showPlaceholder ? Visibility.Visible : Visibility.Collapsed;
        }

        // Non-empty error text replaces the helper text in the footer and switches its color.
        string? footer = HasError ? ErrorText : HelperText;
        _message.Text = footer ?? "";
        _message.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;
        _message.Foreground = WebPaint.Brush(HasError ? Web.DangerText : Web.InkMuted);
        AutomationProperties.SetName(_field, Label ?? Placeholder ?? "");
        // Unlike the footer, this uses ErrorText whenever it is non-null, so an empty ErrorText
        // yields empty help text even when HelperText is set.
        AutomationProperties.SetHelpText(_field, ErrorText ?? HelperText ?? "");
    }
}

public sealed class LineTextBox : TextBox
{
    /// <summary>
    /// Returns an optional frame. When the property is null, the peer passes null instead.
    /// </summary>
    public Func<System.Nullable<global::Windows.Foundation.Rect>>? AccessibleFrame { get; set; }

    protected override AutomationPeer OnCreateAutomationPeer() => new LinePeer(this);

    private sealed class LinePeer(LineTextBox owner) : TextBoxAutomationPeer(owner)
    {
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore() =>
            AccessibleBounds.Within(base.GetBoundingRectangleCore(), owner, owner.AccessibleFrame?.Invoke());
    }
}

public static class WebModalSizes
{
    /// <summary>
    /// Sm maps to 448 and Md to 512, and every other value falls to 672.
    /// </summary>
    public static double Width(this WebModalSize size) => size switch
    {
        WebModalSize.Sm => 448,
        WebModalSize.Md => 512,
        _ => 672
    };
}
