/*
 * Builds a modal dialog as a grid that stacks a half-transparent black scrim under a centred card,
 * plus a static helper that adds the modal to a host panel or removes it. The constructor builds
 * the card's column in order: a header (title row, optional close button, description, optional
 * centre element), then Body, then two footer panels of which at most one is shown. The scrim,
 * Escape and the close button all go through RequestClose, which raises CloseRequested only while
 * IsBusy is false. The modal never removes itself, so its owner removes it, for example with
 * WebModalHost.Dismiss. Enter presses DefaultButton through its automation Invoke pattern.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;

namespace Taltenor.App.DesignSystem;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

public enum WebModalSize
{
    Sm,
    Md,
    Lg,
}

/// <summary>
/// The web's modal dialog: a scrim over its host and a card with the title, the description, the body
/// and a footer of buttons. Escape, the scrim and the close button ask to close (<see cref="CloseRequested"/>)
/// unless the modal is busy; Enter presses the default button.
/// </summary>
public sealed class WebModal : Grid
{
    private readonly ContinuousRectangle _card;
    private readonly StackPanel _header = new() { Spacing = 6 };
    private readonly TextBlock _title;
    private readonly TextBlock _description;
    private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Holds the two equal-width buttons from SetFooterHalves; SetFooter and SetFooterHalves each
    /// collapse the other's panel, so only one footer shows at a time.
    /// </summary>
    private readonly Grid _footerHalves = new() { ColumnSpacing = 8 };
    /// <summary>
    /// Null when hidesClose is true; the initial-focus fallback and UpdateHeader both allow for
    /// that.
    /// </summary>
    private readonly WebIconButton? _close;
    /// <summary>
    /// Kept so UpdateHeader can read the localized close label again.
    /// </summary>
    private readonly Localization? _l;

    /// <summary>The modal's content, between the header and the footer.</summary>
    public StackPanel Body { get; } = new() { Spacing = 12 };

    /// <summary>The button Enter presses.</summary>
    public WebButton? DefaultButton { get; set; }

    /// <summary>The control focused when the modal appears.</summary>
    public Control? InitialFocus { get; set; }

    /// <summary>While busy the modal can't be dismissed.</summary>
    public bool IsBusy { get; set; }

    /// <summary>Raised when Escape, the scrim or the close button asks the modal to go.</summary>
    public event Action? CloseRequested;

    public WebModal(string title, string? description = null, WebModalSize size = WebModalSize.Md, bool hidesClose = false,
        FrameworkElement? center = null, IReadOnlyList<Microsoft.UI.Xaml.Documents.Inline>? descriptionInlines = null,
        Localization? localization = null, FrameworkElement? leading = null, FrameworkElement? trailing = null, double headerSpacing = 0,
        bool isSuccess = false)
    {
        _l = localization;
        // The check icon is added only when the caller passed no leading element, so an explicit
        // leading element replaces it.
        if (isSuccess && leading is null)
        {
            leading = IconView.Create(TaltenorIcon.Check, 18, Web.SuccessText);
            leading.VerticalAlignment = VerticalAlignment.Center;
        }
        // The scrim is the first child, so the card added later draws above it; a press on the
        // scrim is marked handled so it goes no further than the modal.
        var scrim = new Rectangle { Fill = new SolidColorBrush(Microsoft.UI.Colors.Black) { Opacity = 0.5 } };
        scrim.PointerPressed += (_, args) => { args.Handled = true; RequestClose(); };
        Children.Add(scrim);

        // The background, the hairline and the column share one cell, and the order they are added
        // sets the order they draw.
        var card = new Grid
        {
            Width = size.Width(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _card = new ContinuousRectangle { Radius = Web.CardRadius, Fill = WebPaint.Brush(Colors.Elevated) };
        card.Children.Add(_card);
        card.Children.Add(WebSurfaces.Hairline(0.08, Web.CardRadius));

        var column = new StackPanel { Spacing = 20, Padding = new Thickness(24) };
        _title = WebSurfaces.Text(title, MacFace.Display, 18, Web.Ink, 600, true);
        // A null description becomes empty text; visibility is set below from the original
        // arguments.
        _description = WebSurfaces.Text(description ?? "", MacFace.Ui, 14, Web.InkMuted, 400, true);
        if (descriptionInlines is not null)
        {
            // The inlines are appended after the plain text, so when both are given the inlines
            // follow it.
            foreach (var inline in descriptionInlines) _description.Inlines.Add(inline);
        }
        // Collapsed only when the text is null or empty and no inline list was passed; an empty
        // but non-null list still leaves the block visible.
        _description.Visibility = string.IsNullOrEmpty(description) && descriptionInlines is null ? Visibility.Collapsed : Visibility.Visible;

        // Any headerSpacing of 0 or less falls back to 10: 0 gives 10, 6 gives 6, -2 gives 10.
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = headerSpacing > 0 ? headerSpacing : 10 };
        if (leading is not null) titleRow.Children.Add(leading);
        titleRow.Children.Add(_title);
        if (trailing is not null) titleRow.Children.Add(trailing);
        var top = new Grid();
        // The star column gives the title row all the width the close button, sized by the Auto
        // column, leaves over.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(titleRow);
        if (!hidesClose)
        {
            // The label falls back to "Close" when there is no localization or the lookup returns
            // null.
            _close = new WebIconButton(localization?["common.close"] ?? "Close", TaltenorIcon.Close, WebControlSize.Sm);
            _close.Click += (_, _) => RequestClose();
            _close.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(_close, 1);
            top.Children.Add(_close);
        }
        _header.Children.Add(top);
        _header.Children.Add(_description);
        if (center is not null) _header.Children.Add(center);
        column.Children.Add(_header);
        column.Children.Add(Body);
        // Two star columns of weight 1 split the footer width evenly between the two buttons.
        _footerHalves.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _footerHalves.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Both footers stay hidden until SetFooter or SetFooterHalves shows one.
        _footer.Visibility = Visibility.Collapsed;
        _footerHalves.Visibility = Visibility.Collapsed;
        column.Children.Add(_footer);
        column.Children.Add(_footerHalves);
        card.Children.Add(column);
        Children.Add(card);

        AutomationProperties.SetName(this, title);
        // Cycle makes Tab wrap from the last focusable element back to the first, so focus stays
        // inside the modal.
        TabFocusNavigation = KeyboardNavigationMode.Cycle;
        KeyDown += OnKeyDown;
        // Focus is queued on the dispatcher so it runs after loading finishes; it falls back to
        // the close button, and when neither exists nothing is focused.
        Loaded += (_, _) => DispatcherQueue.TryEnqueue(() => (InitialFocus ?? (Control?)_close)?.Focus(FocusState.Programmatic));
    }

    /// <summary>A modal whose header holds a run of inlines for its description.</summary>
    public WebModal(string title, FrameworkElement? center, WebModalSize size = WebModalSize.Md,
        IReadOnlyList<Microsoft.UI.Xaml.Documents.Inline>? description = null, Localization? localization = null)
        : this(title, null, size, false, center, description, localization) { }

    /// <summary>Asks the owner to close the modal, unless it is busy.</summary>
    public void RequestClose()
    {
        // While busy the request is dropped without any notice, so the caller has to retry once
        // IsBusy is cleared.
        if (IsBusy) return;
        CloseRequested?.Invoke();
    }

    /// <summary>The buttons of the footer, right-aligned, in order.</summary>
    public void SetFooter(params UIElement[] buttons)
    {
        // Replaces any earlier buttons; a call with no buttons hides the footer, and any call also
        // hides the halves footer.
        _footer.Children.Clear();
        foreach (var button in buttons) _footer.Children.Add(button);
        _footer.Visibility = buttons.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _footerHalves.Visibility = Visibility.Collapsed;
    }

    /// <summary>Two buttons that share the footer's width equally.</summary>
    public void SetFooterHalves(WebButton first, WebButton second)
    {
        // The first button keeps column 0 and the second goes to column 1; FillsWidth makes each
        // stretch across its half.
        _footerHalves.Children.Clear();
        first.FillsWidth = true;
        second.FillsWidth = true;
        Grid.SetColumn(second, 1);
        _footerHalves.Children.Add(first);
        _footerHalves.Children.Add(second);
        _footerHalves.Visibility = Visibility.Visible;
        _footer.Visibility = Visibility.Collapsed;
    }

    /// <summary>New words for the title and, when given, the description.</summary>
    public void UpdateHeader(string title, string? description = null)
    {
        _title.Text = title;
        AutomationProperties.SetName(this, title);
        // A null description leaves the current one as it is, and an empty string hides it.
        if (description is not null)
        {
            _description.Text = description;
            _description.Visibility = description.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Sets the close button's accessible name again from the current localized string.
        if (_close is not null && _l is not null) AutomationProperties.SetName(_close, _l["common.close"]);
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Escape is consumed even while busy, so it never reaches outer handlers, even when
        // RequestClose does nothing.
        if (args.Key == global::Windows.System.VirtualKey.Escape)
        {
            args.Handled = true;
            RequestClose();
        }
        else if (args.Key == global::Windows.System.VirtualKey.Enter && DefaultButton is { IsEnabled: true, IsLoading: false } button
                 && args.OriginalSource is not TextBox { AcceptsReturn: true })
        {
            // Reached only when the default button is enabled and not loading, and the key did not
            // come from a multi-line TextBox, where Enter types a newline.
            args.Handled = true;
            // Uses the button's existing automation peer or creates one; invoking it presses the
            // button the way an accessibility client would.
            var peer = FrameworkElementAutomationPeer.FromElement(button) ?? FrameworkElementAutomationPeer.CreatePeerForElement(button);
            (peer?.GetPattern(PatternInterface.Invoke) as IInvokeProvider)?.Invoke();
        }
    }
}

/// <summary>Shows a modal over a host grid, above everything else in it, and takes it away.</summary>
public static class WebModalHost
{
    public static void Present(Panel host, WebModal modal)
    {
        // Presenting a modal that is already in the host does nothing, so it is never added twice.
        if (host.Children.Contains(modal)) return;
        if (host is Grid grid)
        {
            // The modal spans every row and column of a host grid; Math.Max keeps the span at
            // least 1 when the grid defines no rows or columns.
            Grid.SetRowSpan(modal, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(modal, Math.Max(1, grid.ColumnDefinitions.Count));
        }
        // Z-index 10 is applied only when the modal still has the default 0, so a value the caller
        // set stays.
        if (Canvas.GetZIndex(modal) == 0) Canvas.SetZIndex(modal, 10);
        host.Children.Add(modal);
    }

    /// <summary>
    /// Removing a modal that is not in the host changes nothing.
    /// </summary>
    public static void Dismiss(Panel host, WebModal modal) => host.Children.Remove(modal);
}
