/*
 * Builds an in-call chat card that slides on and off over the stage, fades its front content in
 * and out according to a shared ChatSheetModel, and can swap its thread for a workspace file
 * picker or open a meeting or Figma popover above the composer. The constructor assembles the card
 * and routes composer events into model updates. Subscriptions to the model and to the session's
 * drop targets are made on Loaded and dropped on Unloaded. Changes to Mode replay the fade,
 * SnapSignal scrolls the thread to its end, and Lift moves the thread area. While on and
 * front-visible, the card reports its window-relative bounds as the chat drop region, and it shows
 * a file-drop overlay while that region is the active target.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>
/// The in-call chat surface: a frosted card over the stage (`macos/Taltenor/Views/InCall/ChatSheet.swift`).
/// The card is a <see cref="Grid"/> holding the thread, the header (title + close) and the footer
/// (any non-chat content above the composer); ChatSheetModel's phases animate it. It floats over the
/// video, never shrinks it.
/// </summary>
public sealed class ChatSheet : Grid
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly ChatSheetModel _model;
    private readonly Action _onClose;

    /// <summary>
    /// The card itself. Its children stack as frost, thread area, body, then any picker and drop
    /// overlay, so later children draw above earlier ones. Its width is recomputed from the outer
    /// grid's width on every resize.
    /// </summary>
    private readonly Grid _sheet = new() { HorizontalAlignment = HorizontalAlignment.Right };
    private readonly ChatSheetFrost _frost = new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
    };
    private readonly Grid _threadArea;
    private readonly ChatThread _thread;
    private readonly Grid _header;
    private readonly Grid _footer;
    /// <summary>
    /// Holds at most one PlacedAbove layer, because OpenPopover clears it before adding one. The
    /// outside-press test walks this grid's layers.
    /// </summary>
    private readonly Grid _popovers = new();
    private readonly Grid _body = new();
    private readonly ChatComposer _composer;

    /// <summary>
    /// Non-null exactly while the session's active drop region is the chat panel, as kept by
    /// OnDropChanged.
    /// </summary>
    private FrameworkElement? _overlay;
    /// <summary>
    /// Non-null while the file picker replaces the thread and body; it also keeps PickerOpen true
    /// in the model.
    /// </summary>
    private WorkspaceFilePicker? _picker;
    private bool _isOn;
    /// <summary>
    /// Records the root the dismissal handlers were added to, so UnwatchOutside removes them from
    /// that same element.
    /// </summary>
    private UIElement? _outsideRoot;
    /// <summary>
    /// Created once and reused, so RemoveHandler is always given the same delegate instance that
    /// AddHandler received.
    /// </summary>
    private PointerEventHandler? _outsidePress;
    private KeyEventHandler? _outsideEscape;

    public ChatSheet(CallSession session, Localization l, string roomName, bool isOn, ChatSheetModel model,
        Action onClose, Action onEscape, bool startsShown = false)
    {
        _session = session;
        _l = l;
        _model = model;
        _onClose = onClose;
        _isOn = isOn;

        _sheet.Children.Add(_frost);

        // With startsShown the thread reveals messages at once; otherwise it starts Closed and
        // TurnOn reveals it after load.
        _thread = new ChatThread(session, l, false, startsShown ? ChatReveal.RevealMessages : ChatReveal.Closed);
        _threadArea = ChatSheetThreadArea.Wrap(_thread, model);
        _sheet.Children.Add(_threadArea);

        _header = Header(roomName);
        // These callbacks lead to the same Swap and OpenPopover paths that RunHandOff uses, so a
        // menu choice and a hand-off behave the same.
        _composer = new ChatComposer(session, l, onWorkspaceFiles: () => Swap(true), onScheduledMeeting: () => OpenPopover(false),
            onFigma: () => OpenPopover(true), onMenuOpenChange: open => _model.Update(
                model => model with { MenuOpen = open }),
            onEscape: onEscape);
        _composer.FocusChanged += focused => _model.Update(
            model => model with { FocusInSheet = focused });
        // HasDraft is true for any non-empty draft, for example a single space.
        _composer.DraftChanged += draft => _model.Update(
            model => model with { HasDraft = draft.Length > 0 });
        _footer = ChatSheetFooterLayout.Make(session, l, _composer, _popovers, model);

        _body.Children.Add(_header);
        _body.Children.Add(_footer);
        _sheet.Children.Add(_body);
        Children.Add(_sheet);

        AutomationProperties.SetName(this, l.Format("chat.panelAria", roomName ?? ""));

        SizeChanged += (_, args) => _sheet.Width = ChatSheetGeometry.Width(args.NewSize.Width);

        // Run before load so a drag that is already targeting the chat shows the overlay from the
        // start.
        OnDropChanged(null, new(null));
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription if Loaded fires again after
            // the element is re-attached.
            session.DropTargets.PropertyChanged -= OnDropChanged;
            session.DropTargets.PropertyChanged += OnDropChanged;
            _model.PropertyChanged -= OnModelChanged;
            _model.PropertyChanged += OnModelChanged;
            // Checked again because the drop state may have changed between construction and load.
            OnDropChanged(null, new(null));
            session.Chat.SetReading(true);
            // Snaps opacities and the header offset to the current Mode with zero duration, so
            // there is no stray fade on load.
            ApplyMode(animate: false);
            // A sheet that starts shown skips the history load and the entrance animation,
            // including TurnOn's composer focus.
            if (!startsShown)
            {
                session.LoadChatHistoryAsync();
                TurnOn();
            }
        };
        Unloaded += (_, _) =>
        {
            session.Chat.SetReading(false);
            session.DropTargets.PropertyChanged -= OnDropChanged;
            _model.PropertyChanged -= OnModelChanged;
            // Clears the region so a detached card no longer claims drops.
            session.DropTargets.Report(DropRegion.ChatPanel, null);
            UnwatchOutside();
        };
        // Reports again on every resize. Before load, ReportDropRegion returns without doing
        // anything.
        SizeChanged += (_, _) => ReportDropRegion();
    }

    /// <summary>Drives the sheet on/off (the Swift <c>didSet</c>), animated in from wherever it is.</summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            // Setting the same value does nothing, so the animations do not replay.
            if (_isOn == value) return;
            _isOn = value;
            if (value) TurnOn(); else TurnOff();
            // Runs after the toggle, so the region is cleared when turning off and measured again
            // when turning on.
            ReportDropRegion();
        }
    }

    /// <summary>Honours an open request the instant it is set: workspace files, a scheduled meeting,
    /// a Google pick or Figma.</summary>
    public void RunHandOff(ChatHandOff request)
    {
        switch (request)
        {
            case ChatHandOff.WorkspaceFiles:
                Swap(true);
                break;
            case ChatHandOff.ScheduledMeeting:
                OpenPopover(false);
                break;
            // A Google pick goes straight to the composer helper and changes no sheet state. A
            // request matching no case is ignored.
            case ChatHandOff.Google { Source: var source }:
                ChatComposer.PickFromGoogle(_session, source, _l);
                break;
            case ChatHandOff.Figma:
                OpenPopover(true);
                break;
        }
    }

    public void FocusComposer() => _composer.FocusField();

    private bool FrontVisible => ChatSheetModel.IsFront(_model.Mode);

    /// <summary>`button.onChange(of: model.mode)` — collapsing or switching tabs fades the sheet out,
    /// opening it while the call chat is up fades the front tab back in.</summary>
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Each property is checked on its own. A Mode change animates and also updates or clears
        // the drop region, since FrontVisible may have flipped.
        if (args.PropertyName == nameof(ChatSheetModel.Mode)) { ApplyMode(animate: true); ReportDropRegion(); }
        if (args.PropertyName == nameof(ChatSheetModel.SnapSignal)) _thread.SnapToEnd();
        if (args.PropertyName == nameof(ChatSheetModel.Lift)) ChatSheetThreadArea.Lift(_threadArea, _model.Lift);
    }

    private void ApplyMode(bool animate)
    {
        bool visible = FrontVisible;
        // Animated hiding uses 0.3 s with a 0.06 s delay, and animated showing uses 0.3 s with no
        // delay. When not animated, both duration and delay are zero.
        double duration = animate ? 0.3 : 0;
        double delay = visible || !animate ? 0 : 0.06;

        CubicCurve appear = visible ? ChatMotion.EaseOut : ChatMotion.EaseInOut;
        ChatMotion.Run(_frost, "Opacity", visible ? 1 : 0, duration, delay, appear);
        ChatMotion.Run(_threadArea, "Opacity", visible ? 1 : 0, duration, delay, appear);
        ChatMotion.Run(_footer, "Opacity", visible ? 1 : 0, duration, delay, appear);

        // The header hides faster than the rest (0.16 s against 0.3 s) and, when showing, starts
        // 0.08 s after it. It also slides 6 up while hidden.
        double headerDuration = animate ? (visible ? 0.3 : 0.16) : 0;
        double headerDelay = animate && visible ? 0.08 : 0;
        CubicCurve headerCurve = visible ? ChatMotion.EaseOut : ChatMotion.EaseIn;
        ChatMotion.Run(_header, "Opacity", visible ? 1 : 0, headerDuration, headerDelay, headerCurve);
        ChatMotion.Run(_header, "Y", visible ? 0 : -6, headerDuration, headerDelay, headerCurve);

        // A hidden or turned-off card stops taking pointer input, so it does not block the video
        // underneath.
        _sheet.IsHitTestVisible = visible && _isOn;
    }

    private void TurnOn()
    {
        // Start values are set before the runs, so the frost always enters from 64 to the right at
        // zero opacity over 0.32 s. Its edge animates from 72 to 360 over a slightly longer 0.38
        // s.
        ChatMotion.Set(_frost, "Opacity", 0);
        ChatMotion.Set(_frost, "X", 64);
        ChatMotion.Run(_frost, "Opacity", 1, 0.32, 0, ChatMotion.EaseOut);
        ChatMotion.Run(_frost, "X", 0, 0.32, 0, ChatMotion.EaseOut);
        _frost.AnimateEdge(72, 360, 0.38);

        ChatMotion.Set(_header, "Y", -6);
        ChatMotion.Set(_header, "Opacity", 0);
        ChatMotion.Run(_header, "Opacity", 1, 0.22, 0.12, ChatMotion.EaseOut);
        ChatMotion.Run(_header, "Y", 0, 0.22, 0.12, ChatMotion.EaseOut);

        // The footer rises from 10 below starting at 0.1 s, and the header drops from 6 above
        // starting at 0.12 s, so both follow the frost.
        ChatMotion.Set(_footer, "Y", 10);
        ChatMotion.Set(_footer, "Opacity", 0);
        ChatMotion.Run(_footer, "Opacity", 1, 0.26, 0.1, ChatMotion.EaseOut);
        ChatMotion.Run(_footer, "Y", 0, 0.26, 0.1, ChatMotion.EaseOut);

        _thread.Reveal = ChatReveal.RevealMessages;   // a tab hide evicted them; reappearing lands at the end
        _composer.FocusField();
        // Hit testing still depends on FrontVisible, so turning on while another tab is in front
        // leaves the card non-interactive.
        _sheet.IsHitTestVisible = FrontVisible && _isOn;
    }

    private void TurnOff()
    {
        _thread.Reveal = ChatReveal.Evicted;          // evict the rows, keep list + anchor for a clean return
        // The header and footer vanish in 0.06 s. The frost then starts at 0.03 s and finishes by
        // 0.13 s. The thread area's opacity is not animated here.
        ChatMotion.Run(_header, "Opacity", 0, 0.06, 0, ChatMotion.EaseIn);
        ChatMotion.Run(_footer, "Opacity", 0, 0.06, 0, ChatMotion.EaseIn);
        ChatMotion.Run(_footer, "Y", 6, 0.06, 0, ChatMotion.EaseIn);

        const double fade = 0.10;
        ChatMotion.Run(_frost, "Opacity", 0, fade, 0.03, ChatMotion.EaseIn);
        ChatMotion.Run(_frost, "X", 48, fade, 0.03,
            ChatMotion.EaseIn);
        _frost.AnimateEdge(280, 72, fade);
        // Set at once rather than after the fade, so clicks pass through during the exit.
        _sheet.IsHitTestVisible = false;
    }

    private Grid Header(string roomName)
    {
        // The 96 left padding matches the picker's left margin, keeping both clear of the same
        // left-hand area.
        Grid header = new()
        {
            Height = 60,
            VerticalAlignment = VerticalAlignment.Top,
            ColumnSpacing = 12,
            Padding = new(96, 0, 24, 0),
        };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        // The title is upper-cased with the localization's formatting culture rather than the
        // current culture.
        TextBlock title = WebSurfaces.Text(_l["chat.title"].ToUpper(_l.FormattingCulture),
            MacFace.Ui, 12, Web.InkMuted, 400, false, 0.48);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        TextBlock name = WebSurfaces.Text(roomName ?? "", MacFace.Ui, 14, Web.Ink, 500, false, 0);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        text.Children.Add(title);
        text.Children.Add(name);
        header.Children.Add(text);

        WebIconButton close = new(_l["chat.close"], TaltenorIcon.Chevron, WebControlSize.Sm,
            WebIconButton.IconShape.Square, WebIconButton.Tone.Neutral) { VerticalAlignment = VerticalAlignment.Center };
        // Only calls the owner's callback; IsOn changes only when the owner sets it.
        close.Click += (_, _) => _onClose();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        return header;
    }

    private void OpenPopover(bool figma)
    {
        // Both flags are set before anything is built; the meeting flag is cleared again below if
        // the session supplies no meetings model.
        _isMeetingPopoverOpen = !figma;
        _isFigmaPopoverOpen = figma;
        // Clearing first keeps only one popover, so opening Figma replaces an open meeting popover
        // and the other way round.
        _popovers.Children.Clear();
        if (figma)
        {
            PlacedAbove placed = new() { MaximumWidth = 440, Gap = 6 };
            placed.Children.Add(new FigmaPopover(_session, _l,
                new FigmaChipsModel(_session.ResolveFigmaLinkAsync, _session.RefreshFigmaStatus), ClosePopovers,
                () => { ClosePopovers(); _composer.FocusField(); }));
            _popovers.Children.Add(placed);
        }
        else if (_session.ChatMeetingsModel() is { } meetings)
        {
            PlacedAbove placed = new() { Gap = 8, FixedSize = true };
            placed.Children.Add(new ChatMeetingPopover(meetings, _session, _l,
                onNewMeeting: () => { ClosePopovers(); _session.IsSchedulingFromChat = true; },
                onClose: ClosePopovers));
            _popovers.Children.Add(placed);
        }
        else _isMeetingPopoverOpen = false;

        if (_isMeetingPopoverOpen || _isFigmaPopoverOpen) WatchOutside();
        // PickerOpen combines both popovers and the file picker, so it stays true while any of
        // them is showing.
        _model.Update(model => model with
        {
            PickerOpen = _isMeetingPopoverOpen || _isFigmaPopoverOpen || _picker != null,
        });
    }

    private void ClosePopovers()
    {
        _isMeetingPopoverOpen = false;
        _isFigmaPopoverOpen = false;
        _popovers.Children.Clear();
        UnwatchOutside();
        // The file picker is not closed here, so PickerOpen stays true while it is open.
        _model.Update(model => model with { PickerOpen = _picker != null });
    }

    private bool _isMeetingPopoverOpen;
    private bool _isFigmaPopoverOpen;

    /// <summary>A click anywhere outside the open popover, or Escape, dismisses it.</summary>
    private void WatchOutside()
    {
        // Detaches any earlier handlers first, so handlers are attached to at most one root.
        UnwatchOutside();
        // Without window content no dismissal handlers are added, and the popover closes only
        // through its own callbacks.
        if (XamlRoot?.Content is not { } root) return;
        _outsideRoot = root;
        _outsidePress ??= (_, args) =>
        {
            if (_popovers.Children.Count == 0) return;
            global::Windows.Foundation.Point position = args.GetCurrentPoint(_popovers).Position;
            // The press point in _popovers coordinates is tested against the bounds of each child
            // of each layer. A press inside any of them keeps the popover open.
            foreach (Panel layer in _popovers.Children.OfType<Panel>())
                foreach (FrameworkElement child in layer.Children.OfType<FrameworkElement>())
                {
                    global::Windows.Foundation.Rect rect = child.TransformToVisual(_popovers).TransformBounds(
                        new global::Windows.Foundation.Rect(0, 0, child.ActualWidth, child.ActualHeight));
                    if (rect.Contains(position)) return;
                }
            ClosePopovers();
        };
        _outsideEscape ??= (_, args) =>
        {
            if (args.Key != global::Windows.System.VirtualKey.Escape || _popovers.Children.Count == 0) return;
            // Marking the key handled prevents later handlers for the same Escape from acting on
            // it.
            args.Handled = true;
            ClosePopovers();
        };
        // Presses already handled by other controls still dismiss, while Escape is acted on only
        // if nothing handled it first.
        root.AddHandler(PointerPressedEvent, _outsidePress, handledEventsToo: true);
        root.AddHandler(KeyDownEvent, _outsideEscape, handledEventsToo: false);
    }

    private void UnwatchOutside()
    {
        if (_outsideRoot is not { } root) return;
        if (_outsidePress != null) root.RemoveHandler(PointerPressedEvent, _outsidePress);
        if (_outsideEscape != null) root.RemoveHandler(KeyDownEvent, _outsideEscape);
        _outsideRoot = null;
    }

    private void Swap(bool toFiles)
    {
        if (toFiles)
        {
            // Opening twice is a no-op, and so is closing when no picker is open.
            if (_picker != null) return;
            _picker = new WorkspaceFilePicker(_session, _l, () => Swap(false))
            {
                Margin = new(96, 12, 24, 92), // clear of the header and the composer
            };
            _threadArea.Visibility = Visibility.Collapsed;
            _body.Visibility = Visibility.Collapsed;
            // Inserted directly after the body, which keeps any drop overlay appended later still
            // above the picker.
            _sheet.Children.Insert(_sheet.Children.IndexOf(_body) + 1, _picker);
        }
        else
        {
            if (_picker == null) return;
            _sheet.Children.Remove(_picker);
            _picker = null;
            _threadArea.Visibility = Visibility.Visible;
            _body.Visibility = Visibility.Visible;
            _composer.FocusField();
        }
        // Reading is turned off while the picker hides the thread and turned back on when the
        // thread returns.
        _session.Chat.SetReading(!toFiles);
        _model.Update(model => model with { PickerOpen = toFiles || _isMeetingPopoverOpen || _isFigmaPopoverOpen });
        AccessibilityAnnouncer.Announce(this, _l[toFiles ? "chat.workspaceFiles.title" : "chat.title"]);
    }

    /// <summary>Shows the file-drop overlay over the card while a drag targets the chat.</summary>
    private void OnDropChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The sender and args are ignored; the state is read from the session every time, which is
        // why it can be called with nulls.
        bool active = _session.DropTargets.Active == DropRegion.ChatPanel;
        if (active && _overlay == null)
        {
            _overlay = new FileDropOverlay(DropRegion.ChatPanel, _l) { Margin = new(80, 8, 8, 8) };
            _sheet.Children.Add(_overlay);
        }
        else if (!active && _overlay != null)
        {
            _sheet.Children.Remove(_overlay);
            _overlay = null;
        }
    }

    /// <summary>Only the card claims the chat drop region, measured against the window content;
    /// it is cleared while the card is hidden and reported again on every resize.</summary>
    private void ReportDropRegion()
    {
        // Does nothing before load or without window content, so early resizes report nothing.
        if (!IsLoaded || XamlRoot?.Content is not { } root) return;
        if (!FrontVisible || !_isOn)
        {
            _session.DropTargets.Report(DropRegion.ChatPanel, null);
            return;
        }
        // The card's own rectangle is mapped into window-content coordinates. For example, a
        // 360-wide card against the right edge of a 1200-wide window gives an X of 840.
        global::Windows.Foundation.Rect bounds = _sheet.TransformToVisual(root).TransformBounds(
            new global::Windows.Foundation.Rect(0, 0, _sheet.ActualWidth, _sheet.ActualHeight));
        _session.DropTargets.Report(DropRegion.ChatPanel, new CGRect(bounds.X, bounds.Y, bounds.Width, bounds.Height));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SheetPeer(this);

    /// <summary>
    /// Exposes the sheet to accessibility tools as a Group control with the class name ChatSheet.
    /// </summary>
    private sealed class SheetPeer(ChatSheet owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => "ChatSheet";
        protected override bool IsControlElementCore() => true;

        /// <summary>
        /// When the front content is hidden, no child elements are exposed, so screen readers skip
        /// the faded card.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() =>
            owner.FrontVisible ? base.GetChildrenCore() : [];

        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore() =>
            // Only the card.
            AutomationFrames.Whole(owner._sheet) ?? base.GetBoundingRectangleCore();
    }
}
