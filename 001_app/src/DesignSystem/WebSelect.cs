/*
 * Stacks a label, a 40-high trigger face showing the current option's title and a chevron, an
 * optional trailing element, and optional helper text, with 6 spacing. The trigger is a menu
 * button given Items as its item source. Each entry is a toggle that is checked when its value
 * equals the current selection. Picking an entry sets Selection and raises SelectionChanged. Every
 * Selection set calls Repaint, which rewrites the shown title and the automation item status and
 * applies the hover and disabled fades.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A custom popup menu in place of a <c>ComboBox</c>, drawn in the web
/// app's colours.
/// </summary>
public sealed class WebSelect<TValue> : StackPanel
{
    private readonly TextBlock _value;
    private readonly ContinuousRectangle _fill = new() { Radius = 14 };
    private readonly TaltenorMenuButton _trigger;
    private IReadOnlyList<(TValue Value, string Title)> _options;
    private TValue _selection;

    public WebSelect(string label,
        IReadOnlyList<(TValue Value, string Title)> options, TValue selection,
        string? helperText = null, FrameworkElement? trailing = null)
    {
        // The options list is stored as passed, and Update compares its contents later.
        _options = options;
        _selection = selection;
        Spacing = 6;

        Children.Add(WebSurfaces.Text(label, MacFace.Ui, 14,
            Web.InkSubtle, weight: 500));

        _value = WebSurfaces.Text("", MacFace.Ui, 14, Web.Ink);
        _value.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(_value, AccessibilityView.Raw);

        var chevron = IconView.Create(TaltenorIcon.ChevronDown,
            11, Web.InkMuted);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var content = new Grid
        {
            Height = 40,
            Padding = new Thickness(12, 0, 12, 0),
            ColumnSpacing = 8
        };
        content.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        content.Children.Add(_value);
        Grid.SetColumn(chevron, 1);
        content.Children.Add(chevron);

        var face = new Grid();
        face.Children.Add(_fill);
        face.Children.Add(content);

        // Items is passed as a method, so the entries reflect the options and selection held at
        // the time it is called.
        _trigger = new TaltenorMenuButton(face, Items,
            edge: TaltenorMenuEdge.Below, radius: 14)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Repaint also runs on each trigger state change, which is how hover and enabled changes
        // reach the fill and opacity.
        _trigger.StateChanged += Repaint;
        // The value text is hidden from the screen reader; `Repaint` hands
        // it over as the trigger's item status.
        AutomationProperties.SetName(_trigger, label);
        Children.Add(_trigger);

        if (trailing is not null) Children.Add(trailing);
        if (!string.IsNullOrEmpty(helperText))
        {
            Children.Add(WebSurfaces.Text(helperText, MacFace.Ui, 12,
                Web.InkMuted, 400, true));
        }

        Repaint();
    }

    public event Action<TValue>? SelectionChanged;

    /// <summary>
    /// Only the trigger is enabled or disabled. The label, trailing element and helper text keep
    /// full opacity.
    /// </summary>
    public bool IsEnabled
    {
        get => _trigger.IsEnabled;
        set => _trigger.IsEnabled = value;
    }

    public TValue Selection
    {
        get => _selection;
        // Unlike Update, this always repaints, even for an equal value, and never raises
        // SelectionChanged.
        set
        {
            _selection = value;
            Repaint();
        }
    }

    /// <summary>
    /// Replaces the options and the selection; does nothing when neither
    /// has changed.
    /// </summary>
    public void Update(IReadOnlyList<(TValue Value, string Title)> options, TValue selection)
    {
        // SequenceEqual compares the value tuples one by one with default equality, so a new list
        // holding equal items counts as unchanged.
        if (_options.SequenceEqual(options)
            && EqualityComparer<TValue>.Default.Equals(_selection, selection))
        {
            return;
        }

        _options = options;
        Selection = selection;
    }

    public IReadOnlyList<TaltenorMenuItem> Items() => _options
        .Select(option => (TaltenorMenuItem)new TaltenorMenuItem.Toggle(
            option.Title,
            EqualityComparer<TValue>.Default.Equals(option.Value, _selection),
            Enabled: true, Picture: null,
            Run: () =>
            {
                Selection = option.Value;
                // Selection is set before the event fires, so handlers already read the new value.
                SelectionChanged?.Invoke(option.Value);
            }))
        .ToList();

    /// <summary>
    /// For a value not among the options, FirstOrDefault yields a default tuple whose Title is
    /// null, hence the empty-string fallback.
    /// </summary>
    private string Title(TValue value) =>
        _options.FirstOrDefault(option => EqualityComparer<TValue>.Default.Equals(option.Value, value)).Title
            ?? "";

    private void Repaint()
    {
        var title = Title(_selection);
        _value.Text = title;
        AutomationProperties.SetItemStatus(_trigger, title);
        // The fill fades on hover; a disabled trigger fades as a whole.
        _fill.SetFillColor(
            Web.BgElevated.Opacity(_trigger.IsHovered && _trigger.IsEnabled ? 0.85 : 1), 0);
        // The trigger drops to half opacity when disabled.
        _trigger.Opacity = _trigger.IsEnabled ? 1.0 : 0.5;
    }
}
