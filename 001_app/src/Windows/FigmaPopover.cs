using System.Linq;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using PlatformRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace Taltenor.App.Windows;

/// <summary>
/// The popover that grows out of the composer's Figma button. It is one
/// shape in three states, chosen by the user's link status: connect first,
/// fetch-and-choose what to paste, or loading.
/// </summary>
public sealed class FigmaPopover : GroupGrid
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly System.Action _onClose;
    private readonly System.Action _onPosted;
    private readonly FigmaChipsModel _chips;
    private readonly TextBlock _title;
    private readonly StackPanel _column = new();
    private FigmaLinkField? _field;
    private string _text;
    private bool _invalid;
    private bool _isPosting;
    private bool _postFailed;
    private bool _isConnecting;
    private LinkLayout _layout = LinkLayout.Single;

    /// <summary>
    /// The optional text and invalid flag seed the first link field, so a popover reopened with
    /// typed input shows it again.
    /// </summary>
    public FigmaPopover(
        CallSession session, Localization l, FigmaChipsModel chips,
        System.Action onClose, System.Action onPosted,
        string text = "", bool invalid = false)
    {
        _session = session;
        _l = l;
        _chips = chips;
        _onClose = onClose;
        _onPosted = onPosted;
        _text = text;
        _invalid = invalid;

        MaxWidth = 440;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;

        // The fill and shadow come first, then the hairline stroke on top. Both sit under the
        // column, which is added after them.
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Fill = WebPaint.Brush(Tokens.Colors.Surface),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.45), 16, 0, 8),
        });
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Stroke = WebPaint.Brush(Web.Hairline(0.05)),
            StrokeThickness = 1,
        });

        // The title row carries the Figma mark on its own tile.
        var header = new Grid
        {
            Padding = new Thickness(16, 14, 16, 10),
            ColumnSpacing = 10,
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var tile = new Grid { Width = 28, Height = 28 };
        tile.Children.Add(new ContinuousRectangle
        {
            Radius = 9,
            Fill = WebPaint.Brush(Web.TileFill),
            Stroke = WebPaint.Brush(Web.TileEdge),
            StrokeThickness = 1,
        });
        tile.Children.Add(new FigmaMark(16)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8.666666666666668, 0, 0, 0),
        });
        header.Children.Add(tile);

        _title = WebSurfaces.Text("", MacFace.Ui, 15, Web.Ink, 600, false);
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        _title.VerticalAlignment = VerticalAlignment.Center;
        // A heading, so the automation tree reads the popover as part of
        // the composer rather than as an unnamed group ending in links.
        AutomationProperties.SetHeadingLevel(
            _title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level2);
        Grid.SetColumn(_title, 1);
        header.Children.Add(_title);
        _column.Children.Add(header);

        // The body is rebuilt whole: its three faces share no single
        // arrangement, and rebuilding them keeps the state table a table.
        _column.Children.Add(new StackPanel());
        Children.Add(_column);

        _chips.PropertyChanged += (_, _) =>
        {
            // The layout is derived again from the new postable count before the rebuild, because
            // the tiles and the posted layout both read it.
            _layout = FigmaPopoverRules.Layout(_layout, _chips.Postable.Count);
            Build();
        };
        KeyDown += OnKey;
        Loaded += (_, _) =>
        {
            // Remove, then add, so a second Loaded does not subscribe twice. Unloaded undoes both
            // subscriptions.
            _session.PropertyChanged -= OnSessionChanged;
            _session.PropertyChanged += OnSessionChanged;
            // Re-probe when the user comes back from the browser, so a
            // finished sign-in turns the popover into the paste screen
            // without anyone pressing Retry.
            AppActivation.BecameActive -= OnAppBecameActive;
            AppActivation.BecameActive += OnAppBecameActive;
            // Every load probes again, so the state shown matches the current link status.
            _session.RefreshFigmaStatus();
        };
        Unloaded += (_, _) =>
        {
            _session.PropertyChanged -= OnSessionChanged;
            AppActivation.BecameActive -= OnAppBecameActive;
        };
        Build();
    }

    /// <summary>
    /// Coming back to the app after a connect kicks off a re-probe: the
    /// grant may have just landed, and the popover should turn into the
    /// paste screen on that activation rather than wait for a Retry.
    /// </summary>
    private void OnAppBecameActive()
    {
        _session.RefreshFigmaStatus();
    }

    /// <summary>
    /// The popover sits open across a whole connect: the status probe comes
    /// back on the way in, and the shape has to follow.
    /// </summary>
    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CallSession.FigmaStatus)) return;
        // A probe that still says Connect means the connect attempt ended without a grant, so the
        // button's spinner is cleared. Other states do not show that button.
        if (FigmaPopoverRules.State(_session.FigmaStatus) == FigmaPopoverState.Connect)
            _isConnecting = false;
        Build();
    }

    private string Title => FigmaPopoverRules.Title(_chips, _l);

    private void Build()
    {
        _title.Text = Title;
        AutomationProperties.SetName(this, Title);
        var body = (StackPanel)_column.Children[1];
        var state = FigmaPopoverRules.State(_session.FigmaStatus);

        // Typing rebuilds the tokens and says what to do about them. If
        // the field is still the one being typed in, rebuilding it would
        // lose the caret under the user's hand.
        if (state == FigmaPopoverState.Paste && _field is not null &&
            body.Children.Contains(_field.Parent as UIElement))
        {
            _field.Refresh();
            BuildAround(body);
            return;
        }

        // Any other case starts from an empty body and drops the old field.
        body.Children.Clear();
        switch (state)
        {
            case FigmaPopoverState.Connect:
                var pitch = WebSurfaces.Text(_l["chat.figma.popup.connectText"],
                    MacFace.Ui, 14, Web.InkSubtle, 400, true);
                pitch.HorizontalAlignment = HorizontalAlignment.Left;
                pitch.Margin = new Thickness(16, 2, 16, 0);
                body.Children.Add(pitch);
                var connect = new WebButton
                {
                    Title = _l["chat.figma.popup.connect"],
                    FillsWidth = true,
                    IsLoading = _isConnecting,
                    Localization = _l,
                };
                connect.Pressed += Connect;
                body.Children.Add(Footer(connect));
                break;
            case FigmaPopoverState.Paste:
                var fieldHolder = new StackPanel
                {
                    Margin = new Thickness(16, 0, 16, 0),
                };
                // A new field gets the last text and invalid flag, so recreating it keeps what was
                // typed.
                _field = new FigmaLinkField(_chips, _l, () => Title, _text, _invalid);
                _field.TextEdited += (text, invalid) =>
                {
                    _text = text;
                    _invalid = invalid;
                    // Typing resolves tokens and says what is still owed:
                    // re-lay the chips, the note and the post button.
                    BuildAround(body);
                };
                fieldHolder.Children.Add(_field);
                body.Children.Add(fieldHolder);
                BuildAround(body);
                break;
            default:
                var loading = WebSurfaces.Text(_l["common.loading"],
                    MacFace.Ui, 13, Web.InkMuted, 400, false);
                loading.HorizontalAlignment = HorizontalAlignment.Left;
                loading.Margin = new Thickness(16, 4, 16, 18);
                body.Children.Add(loading);
                break;
        }
    }

    /// <summary>
    /// The parts that only the paste state has: the "needs something to do"
    /// line, the layout picker, and the post button. They do not depend on
    /// which field holds the text, which is what lets the field survive a
    /// rebuild.
    /// </summary>
    private void BuildAround(StackPanel body)
    {
        // In the paste state, index 0 of the body is the field's holder, and index 0 of the holder
        // is the field.
        var pasteBody = (StackPanel)body.Children[0];

        // Everything after the field is rebuilt around it, so it is removed
        // from both the field's holder and the body.
        while (pasteBody.Children.Count > 1) pasteBody.Children.RemoveAt(1);
        while (body.Children.Count > 1) body.Children.RemoveAt(1);

        // A null result means there is nothing to say. The flag picks danger over warning
        // colouring.
        if (FigmaPopoverRules.FieldLine(_chips, _text, _invalid, _l) is var (line, fault))
        {
            var color = fault ? Web.DangerText : Web.WarningText;
            var note = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 8, 0, 0),
            };
            var icon = Taltenor.App.DesignSystem.IconView.Create(
                TaltenorIcon.TriangleWarning, 12, color);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            // A fixed box for the icon, so it centres the same way in every
            // rendering.
            var iconBox = new Grid { Width = 14.5, VerticalAlignment = VerticalAlignment.Center };
            iconBox.Children.Add(icon);
            // The icon is left out of the automation tree, so only the note's text is read.
            AutomationProperties.SetAccessibilityView(icon,
                Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            note.Children.Add(iconBox);
            var noteText = WebSurfaces.Text(line, MacFace.Ui, 12,
                color, 400, true);
            noteText.VerticalAlignment = VerticalAlignment.Center;
            note.Children.Add(noteText);
            pasteBody.Children.Add(note);
            // When one appears, say it; nothing while the popover is opening.
            if (IsLoaded) AccessibilityAnnouncer.Announce(this, line, false);
        }

        // The layout picker only appears with two or more postable links.
        if (_chips.Postable.Count >= 2)
        {
            var tiles = new FigmaLayoutTiles(_layout, _chips.Postable.Count, _l)
            {
                Margin = new Thickness(16, 10, 16, 0),
            };
            tiles.Chosen += layout => { _layout = layout; BuildAround(body); };
            body.Children.Add(tiles);
        }

        var post = new WebButton
        {
            Title = _l["chat.figma.popup.post"],
            FillsWidth = true,
            IsLoading = _isPosting,
            Localization = _l,
        };
        post.IsEnabled = FigmaPopoverRules.CanPost(_chips, _text, _isPosting);
        post.Pressed += Post;
        body.Children.Add(Footer(post));
        if (_postFailed)
        {
            var failed = WebSurfaces.Text(_l["chat.sendFailed"], MacFace.Ui,
                12, Web.DangerText, 400, true);
            failed.HorizontalAlignment = HorizontalAlignment.Left;
            failed.Margin = new Thickness(16, 0, 16, 12);
            body.Children.Add(failed);
        }
    }

    /// <summary>
    /// The footer carries a divider line along its top edge, stretched
    /// across its padding.
    /// </summary>
    private static FrameworkElement Footer(FrameworkElement content)
    {
        var holder = new Grid
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 12, 0, 0),
        };
        // The negative margin cancels the holder's 12-pixel padding. The one-pixel line then spans
        // the full width at the very top.
        holder.Children.Add(new PlatformRectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-12, -12, -12, 0),
            Fill = WebPaint.Brush(Web.TileDivider),
        });
        holder.Children.Add(content);
        return holder;
    }

    /// <summary>
    /// Escape shuts the popover.
    /// </summary>
    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Other keys stay unhandled and go on routing.
        if (e.Key != global::Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        Close();
    }

    private void Close()
    {
        // A closed popover holds nothing: the next open starts asking which
        // links to paste rather than reopening on the last link's choices.
        _chips.Clear();
        _onClose();
    }

    /// <summary>
    /// The connect screen's button. The browser is opened on the returned
    /// URL and the status probe does the rest, through
    /// <see cref="OnSessionChanged"/>.
    /// </summary>
    private async void Connect()
    {
        // The spinner shows before the await, so the wait is visible.
        _isConnecting = true;
        Build();

        var url = await _session.StartFigmaConnectAsync();
        // Only an `https` page is opened.
        if (url is not null && url.Scheme == "https")
            _ = global::Windows.System.Launcher.LaunchUriAsync(url);
        else if (url is null)
        {
            _isConnecting = false;
            Build();
        }
    }

    private async void Post()
    {
        // The button is disabled while busy or empty, but the handler is
        // still the thing that runs: it gates its own work. A second post
        // while one is in flight would send the same links twice.
        if (!FigmaPopoverRules.CanPost(_chips, _text, _isPosting)) return;
        // The URLs are copied before the await, so chip changes during the post do not change what
        // is sent.
        var urls = _chips.Postable.Select(chip => chip.Url).ToList();
        var layout = FigmaPopoverRules.PostedLayout(urls.Count, _layout);
        // A retry hides the earlier failure line while it runs.
        _postFailed = false;
        _isPosting = true;
        Build();
        try
        {
            await _session.PostFigmaLinksAsync(urls, layout);
            _isPosting = false;
            // Chips are cleared only after a successful post, so a failure keeps them for another
            // try.
            _chips.Clear();
            _onPosted();
        }
        catch (System.Exception)
        {
            _isPosting = false;
            _postFailed = true;
            Build();
        }
    }
}
