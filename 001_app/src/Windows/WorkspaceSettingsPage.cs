/*
 * Builds two controls for choosing what goes with a submission: a dropdown field that picks one
 * workspace, and a checklist row that marks a file as chosen. The picker keeps the chosen
 * workspace id. It hands its menu button the Items method, so menu entries are built from the
 * current selection each time that method runs. A pick stores the id and repaints the label, and
 * opening or closing the menu toggles the field surface's focused look before re-raising
 * OpenChanged. The file row's checked state is fixed when it is built: a click only calls the
 * supplied callback, so showing a new state takes a new row.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using static Microsoft.UI.Xaml.Input.KeyboardAccelerator;

namespace Taltenor.App.Windows;

/// <summary>
/// A workspace dropdown drawn inside a field surface. Its label shows the chosen workspace's mark,
/// name and plan badge, followed by a chevron.
/// </summary>
[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822", Justification = "Static event handlers can't subscribe"), System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1054:URI-like parameters should not be strings", Justification = "WinUI BitmapImage construction requires URI strings")]
sealed class WorkspacePickerField : Grid
{
    readonly IReadOnlyList<Workspace> _workspaces;
    readonly Localization _l;
    readonly TaltenorMenuButton _button;
    readonly FieldControlSurface _surface;
    readonly Grid _label = new()
    {
        Height = 44,
        Padding = new Thickness(14, 0, 14, 0),
        ColumnSpacing = 10
    };
    /// <summary>
    /// Holds a workspace id or null. A value that matches no workspace shows the same as null: the
    /// label has only the chevron.
    /// </summary>
    string? _selection;

    public WorkspacePickerField(IReadOnlyList<Workspace> workspaces, string? selection, Localization l)
    {
        _workspaces = workspaces;
        _selection = selection;
        _l = l;
        // The label grid is passed by reference, so Paint can later rebuild its children without
        // touching the button.
        _button = new TaltenorMenuButton(
            _label, Items, TaltenorMenuEdge.Below, 14
        )
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // This handler reads _surface only when the menu opens or closes, which happens after the
        // constructor has assigned it at the end.
        _button.OpenChanged += open =>
        {
            _surface.IsFocused = open;
            OpenChanged?.Invoke(open);
        };
        _surface = new FieldControlSurface(new Grid { Children = { _button } });
        Children.Add(_surface);
        Paint();
    }

    public string? Selection => _selection;
    public event Action<bool>? OpenChanged;
    public bool IsListOpen => _button.IsOpen;
    /// <summary>
    /// If two workspaces share an id, FirstOrDefault returns the first of them.
    /// </summary>
    Workspace? Selected => _workspaces.FirstOrDefault(workspace => workspace.Id == _selection);

    /// <summary>
    /// For example, a Pro workspace named "Design" becomes "Design · Pro". Plans other than Pro and
    /// Ultra show the name alone.
    /// </summary>
    public static string RowTitle(Workspace workspace) => workspace.Plan switch
    {
        WorkspacePlan.Pro => workspace.Name + " · Pro",
        WorkspacePlan.Ultra => workspace.Name + " · Ultra",
        _ => workspace.Name,
    };

    /// <summary>
    /// Each entry is checked only when its id equals the current selection. Choosing an entry
    /// raises no event, so owners read Selection when they need it.
    /// </summary>
    IReadOnlyList<TaltenorMenuItem> Items() =>
        _workspaces.Select(workspace => (TaltenorMenuItem)new TaltenorMenuItem.Toggle(
            RowTitle(workspace),
            workspace.Id == _selection,
            true,
            new TaltenorMenuImage.WorkspaceMark(workspace.Name),
            () =>
            {
                _selection = workspace.Id;
                Paint();
            }
        )).ToList();

    void Paint()
    {
        // Rebuilds the label from scratch on every call so it never keeps content from an earlier
        // selection. The four columns are the mark, the name (which takes the remaining width),
        // the badge and the chevron.
        _label.Children.Clear();
        _label.ColumnDefinitions.Clear();
        _label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _label.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (Selected is { } selected)
        {
            _label.Children.Add(WorkspaceMark.Picker(selected.Name));
            var name = WebSurfaces.Text(selected.Name, MacFace.Ui, 14, Web.Ink, 400);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            _label.Children.Add(name);
            // PlanBadge.Create can return null. In that case the auto-width badge column stays
            // empty.
            if (PlanBadge.Create(selected.Plan, _l) is { } badge)
            {
                Grid.SetColumn(badge, 2);
                _label.Children.Add(badge);
            }
        }
        var chevron = IconView.Create(TaltenorIcon.ChevronDown, 12, Web.InkMuted);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 3);
        _label.Children.Add(chevron);
        AutomationProperties.SetName(_button, _l["feedback.report.workspaceLabel"]);
        // Screen readers get the same plan-suffixed title as the menu rows, or an empty status
        // when nothing is selected.
        AutomationProperties.SetItemStatus(_button, Selected is { } selectedWorkspace ? RowTitle(selectedWorkspace) : "");
    }
}

[System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1822", Justification = "Static event handlers can't subscribe"), System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1054:URI-like parameters should not be strings", Justification = "WinUI BitmapImage construction requires URI strings")]
public sealed partial class WorkspaceFileRow : PlainButton
{
    /// <summary>
    /// This is set once in the constructor. The fill color and the automation peer both read it, so
    /// they cannot drift apart while the row exists.
    /// </summary>
    readonly bool _isChecked;
    readonly ContinuousRectangle _fill = new() { Radius = 14 };
    /// <summary>
    /// This is the spoken name, made of the file name, a comma and the meta text, for example
    /// "notes.txt, " followed by the size and date line.
    /// </summary>
    readonly string _words;

    public WorkspaceFileRow(AttachableFile file, bool isChecked, bool isDisabled, Localization l, DateTimeOffset now, Action onToggle)
    {
        _isChecked = isChecked;
        // Passing `now` lets every row in a list build its date text from the same moment.
        var meta = WorkspaceFileMeta.Text(file, l, now, null);
        _words = file.Name + ", " + meta;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var surface = new Grid();
        surface.Children.Add(_fill);
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Checkbox(isChecked));
        var square = new FileTypeSquare(file.Name, file.MimeType, 34, 10);
        Grid.SetColumn(square, 1);
        grid.Children.Add(square);
        var stack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var name = WebSurfaces.Text(file.Name, MacFace.Ui, 13, Web.Ink, 500);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        var sub = WebSurfaces.Text(meta, MacFace.Ui, 12, Web.InkSubtle, 400);
        sub.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(name);
        stack.Children.Add(sub);
        Grid.SetColumn(stack, 2);
        grid.Children.Add(stack);
        surface.Children.Add(grid);
        var focusBorder = new ContinuousRectangle();
        surface.Children.Add(focusBorder);
        // The focus ring draws into the top layer above the content, using the same 14 radius as
        // the fill.
        _ = new FocusRing(this, focusBorder, 14, Tokens.Colors.Accent);
        // Dimmed while disabled.
        surface.Opacity = isDisabled ? 0.5 : 1;
        Content = surface;
        // A disabled row also takes no clicks, so onToggle cannot fire for it.
        IsEnabled = !isDisabled;
        AutomationProperties.SetName(this, _words);
        Click += (_, _) => onToggle();
        // Sets the starting fill at once, with no animation, so a checked row shows its tint as
        // soon as it appears.
        OnStateChanged(false);
    }

    // Checked shows a check in an accent roundrect; unchecked a hairline
    // square. Decorative within the row's single checklist-item node.
    static FrameworkElement Checkbox(bool isChecked)
    {
        var grid = new Grid { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        if (isChecked)
        {
            grid.Children.Add(new ContinuousRectangle
            {
                Radius = 6,
                Fill = WebPaint.Brush(Tokens.Colors.DeepIndigo.Base),
            });
            var check = IconView.Create(TaltenorIcon.Check, 10, Web.Ink);
            check.HorizontalAlignment = HorizontalAlignment.Center;
            check.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(check);
        }
        else
        {
            grid.Children.Add(new ContinuousRectangle
            {
                Radius = 6,
                Stroke = WebPaint.Brush(Tokens.Colors.CheckEdge.OnLight(Tokens.Colors.Storm)),
                StrokeThickness = 1.5,
            });
        }
        AutomationProperties.SetAccessibilityView(grid, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return grid;
    }

    /// <summary>
    /// Checked comes before hover, so a checked row keeps its accent tint under the pointer. The
    /// hover fill appears only when the row is enabled.
    /// </summary>
    protected override void OnStateChanged(bool animate) =>
        _fill?.SetFillColor(
            _isChecked ? Tokens.Colors.Accent.Opacity(0.1)
            : IsHovered && IsEnabled ? Web.BgElevated
            : new TaltenorColor(0, 0, 0, "#000000", 0, null),
            0
        );

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new RowPeer(this);

    sealed partial class RowPeer(WorkspaceFileRow owner)
        : Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(owner)
    {
        readonly WorkspaceFileRow _owner = owner;
        /// <summary>
        /// Reported as a checkbox although it is a button underneath, so assistive tools announce a
        /// check state for it.
        /// </summary>
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.CheckBox;
        protected override string GetNameCore() => _owner._words;
        /// <summary>
        /// The check state is exposed as item status, "1" when checked and "0" when not, taken from
        /// the same fixed flag that drives the fill.
        /// </summary>
        protected override string? GetItemStatusCore() => _owner._isChecked ? "1" : "0";
        // Atomic: hide the row's inner text from the accessibility tree.
        protected override System.Collections.Generic.IList<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer> GetChildrenCore() =>
            new System.Collections.Generic.List<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer>();
    }
}
