/*
 * Builds the floating window's control overlay: a leave button at top left, a top-right pill with
 * chat, screen share and record, an optional pager, and a bottom pill with microphone, camera,
 * reactions, events and full-size buttons. The constructor creates every control once and wires
 * clicks to the call session or to callbacks on the dock context. Update takes a solved
 * FloatingChrome, places the four corner slots from it and then calls Refresh. Refresh re-reads
 * session state to set icons, visibility, badges and labels. The reaction picker's open state is
 * kept in _isReacting and painted onto the react button.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Events;

namespace Taltenor.App.Windows;

/// <summary>The always-on half of the floater.</summary>
///
/// <para>Every control is the glass control, the surface docked in the
/// permanent call bar, so the floater's dock and that dock cannot drift apart.</para>
sealed class FloatingChromeView : Grid
{
    /// <summary>
    /// Supplies the session, localization and callbacks; several callbacks are optional and are
    /// only invoked with ?., so a missing one makes its click do nothing.
    /// </summary>
    private readonly FloatingDockContext _context;
    private readonly Core.CallKitCore.CallSession _session;
    private readonly Core.Preferences.Localization _l;

    // One slot per corner, and the slots carry no width.
    private readonly Grid _leaveSlot;
    private readonly Grid _topSlot;
    private readonly Grid _pagerSlot;
    private readonly Grid _bottomSlot;
    /// <summary>
    /// Lets Update shift the bottom pill sideways by placement.BottomPillOffsetX without changing
    /// how the slot is laid out.
    /// </summary>
    private readonly TranslateTransform _bottomShift;

    private readonly GlassControlButton _leave;
    private readonly GlassPill _topPill;
    private readonly GlassControlButton _chat;
    /// <summary>
    /// Holds _shareStart and _shareMenu in the same cell; Refresh collapses one so that only the
    /// other shows.
    /// </summary>
    private readonly Grid _share;
    private readonly ShareStartMenu _shareStart;
    private readonly GlassControlSurface _shareSurface;
    private readonly TaltenorMenuButton _shareMenu;
    private readonly GlassControlButton _record;
    private readonly GlassPill _bottomPill;
    private readonly GlassControlButton _mic;
    private readonly DeviceQuickPicker _micPicker;
    private readonly GlassControlButton _cam;
    private readonly DeviceQuickPicker _camPicker;
    private readonly GlassControlButton _react;
    private readonly PopoverAnchor _reactAnchor;
    private readonly FrameworkElement? _events;
    private readonly GlassControlButton _full;
    /// <summary>
    /// Created in Refresh the first time the pager is needed and set back to null when it is
    /// hidden.
    /// </summary>
    private PagerPill? _pager;

    /// <summary>
    /// The last chrome passed to Update; while it is null, Refresh shows no pager.
    /// </summary>
    private FloatingChrome? _chrome;
    /// <summary>
    /// Whether the reaction picker should be open; the anchor's Loaded handler uses it to reopen
    /// the picker.
    /// </summary>
    private bool _isReacting;

    public FloatingChromeView(FloatingDockContext context)
    {
        _context = context;
        _session = context.Session;
        _l = context.Localization;

        _leaveSlot = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _topSlot = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _pagerSlot = new()
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _bottomSlot = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        _bottomShift = new();
        // The transform sits on the slot, so the shift moves the whole bottom pill.
        _bottomSlot.RenderTransform = _bottomShift;

        _leave = new(
            TaltenorIcon.CloseCallRegular,
            _l["floating.leaveCall"],
            42,
            true,
            _l)
        {
            Surface = { IsDanger = true },
        };
        _leave.Click += (_, _) => context.OnLeave();
        _leaveSlot.Children.Add(_leave);

        _topPill = new(
            5,
            2,
            0.945,
            false)
        {
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        _chat = new(
            TaltenorIcon.ChatRegular,
            _l["floating.chat"],
            32,
            false,
            _l);
        // With a quick field the chat button toggles it in place; without one it falls back to
        // OnOpenChat.
        _chat.Click += (_, _) =>
        {
            var quickField = _context.QuickField;
            if (quickField is not null)
            {
                quickField.Toggle();
            }
            else
            {
                _context.OnOpenChat?.Invoke();
            }
        };
        _topPill.Row.Children.Add(_chat);

        // Created with an empty label; Refresh sets the localized label and whether its menu is
        // enabled.
        _shareStart = new(
            TaltenorIcon.ShareScreenRegular,
            string.Empty,
            _l,
            start => _session.StartScreenShare(start),
            size: 32);

        _shareSurface = new(
            TaltenorIcon.ShareScreenRegular,
            32,
            false)
        {
            IsActive = true,
        };

        // Items are passed as the ShareMenuItems method rather than as a list, so they are built
        // from the session whenever the menu calls it. The accessible frame matches the 32 by 32
        // size.
        _shareMenu = new(
            _shareSurface,
            ShareMenuItems,
            TaltenorMenuEdge.Above,
            radius: 16)
        {
            Width = 32,
            Height = 32,
            AccessibleFrame = new global::Windows.Foundation.Rect(
                0,
                0,
                32,
                32),
        };
        // Hover is mirrored onto the surface only while the menu is enabled, so a disabled menu
        // shows no hover.
        _shareMenu.StateChanged += () =>
            _shareSurface.SetHovered(_shareMenu.IsHovered && _shareMenu.IsEnabled);

        _share = new();
        _share.Children.Add(_shareStart);
        _share.Children.Add(_shareMenu);
        _topPill.Row.Children.Add(_share);

        _record = new(TaltenorIcon.RecordFilled, string.Empty, 32, false, _l);
        // When the plan blocks recording, the click raises the plan notice and switches to full
        // size without trying to record. Otherwise it switches to full size only if
        // SetRecordingAsync returns true.
        _record.Click += async (_, _) =>
        {
            if (_session.IsRecordingBlockedByPlan)
            {
                _session.RaiseRecordingPlanBlock();
                _context.OnSwitchToFullSize?.Invoke();
                return;
            }

            if (await _session.SetRecordingAsync(recording: true))
            {
                _context.OnSwitchToFullSize?.Invoke();
            }
        };
        _topPill.Row.Children.Add(_record);

        _topSlot.Children.Add(_topPill);

        _bottomPill = new(
            6,
            4,
            0.945,
            false)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        _mic = new(TaltenorIcon.MicrophoneRegular, string.Empty, 40, false, _l);
        // Asks for the opposite of the current state and does not await it; Refresh sets the icon
        // and label from IsMicrophoneEnabled.
        _mic.Click += (_, _) => _session.SetMicrophoneAsync(enabled: !_session.IsMicrophoneEnabled);
        // The item list is given as a function, so it reads the microphone list and the current
        // selection each time it is called.
        _micPicker = new(_mic, _l["devices.chooseMic"], () => DeviceItems(DeviceKind.Microphone, _session.Devices.Microphones, _l["devices.defaultMic"], _l["devices.audioSettings"]));
        _bottomPill.Row.Children.Add(_micPicker);

        _cam = new(TaltenorIcon.VideoRegular, string.Empty, 40, false, _l);
        _cam.Click += (_, _) => _session.SetCameraAsync(enabled: !_session.IsCameraEnabled);
        // The camera menu puts a background command, which opens the Camera settings tab, and a
        // separator ahead of the device items.
        _camPicker = new(_cam, _l["devices.chooseCam"], () =>
        {
            var items = new List<TaltenorMenuItem>
            {
                TaltenorMenuItem.Command(
                    _l["floating.background"],
                    icon: null,
                    isEnabled: true,
                    () => _context.OnOpenSettings?.Invoke(Core.Settings.SettingsTab.Camera)),
                new TaltenorMenuItem.Separator(),
            };

            items.AddRange(DeviceItems(
                DeviceKind.Camera,
                _session.Devices.Cameras,
                _l["devices.defaultCam"],
                _l["devices.videoSettings"]));
            return items;
        });
        _bottomPill.Row.Children.Add(_camPicker);

        _react = new(TaltenorIcon.EmojiRegular, _l["floating.react"], 40, false, _l);

        _reactAnchor = new(_react);
        // Toggles the picker: an open anchor is closed, and the Closed handler then clears
        // _isReacting.
        _react.Click += (_, _) =>
        {
            if (_reactAnchor.IsOpen)
            {
                _reactAnchor.Close();
                return;
            }

            OpenReactions();
        };
        // Any close of the anchor, including the popover's own onClose, clears the react button's
        // highlight.
        _reactAnchor.Closed += () => SetReacting(isReacting: false);
        // When the anchor loads again while _isReacting is still true but nothing is open, the
        // picker is reopened so the button and the popover agree.
        _reactAnchor.Loaded += (_, _) =>
        {
            if (_isReacting && !_reactAnchor.IsOpen)
            {
                OpenReactions();
            }
        };

        _bottomPill.Row.Children.Add(_reactAnchor);

        // Can return null; then no events button is added and the EventsButton property is null.
        _events = CallViewHooks.EventsButton(
            _session,
            _l,
            _context.EventsTray,
            EventsTrayPlacement.Floating,
            _context.Island.RequestOpen);
        if (_events is not null)
        {
            _bottomPill.Row.Children.Add(_events);
        }

        _full = new(
            TaltenorIcon.MaximizeRegular,
            _l["floating.fullSizeView"],
            40,
            false,
            _l);
        _full.Click += (_, _) => _context.OnSwitchToFullSize?.Invoke();
        _bottomPill.Row.Children.Add(_full);

        _bottomSlot.Children.Add(_bottomPill);

        // All four slots share the grid's single cell and are positioned only by their alignment
        // and margins.
        Children.Add(_leaveSlot);
        Children.Add(_topSlot);
        Children.Add(_pagerSlot);
        Children.Add(_bottomSlot);

        // Refresh is registered to follow localization; the call after it fills labels and states
        // before the first Update, with no pager yet.
        LocalizationEnvironment.Follow(this, _l, Refresh);
        Refresh();
    }

    public FrameworkElement? EventsButton => _events;

    public GlassControlButton ChatButton => _chat;

    /// <summary>Apply one solved chrome to the slots.</summary>
    public void Update(FloatingChrome chrome)
    {
        // Stored so that Refresh and the pager's callbacks use the latest chrome.
        _chrome = chrome;

        var placement = BubbleClusterView.Chrome(
            chrome.RowLowerBound,
            chrome.RowUpperBound,
            chrome.Width,
            chrome.Tile);

        // Only the horizontal insets and the pager's top come from placement; the top margins stay
        // at 14 and the bottom margin at 10.
        _leaveSlot.Margin = new Thickness(placement.LeaveLeading, 14, 0, 0);
        _topSlot.Margin = new Thickness(0, 14, placement.TopPillTrailing, 0);
        _pagerSlot.Margin = new Thickness(0, placement.PagerTop, placement.PagerTrailing, 0);
        _bottomSlot.Margin = new Thickness(0, 0, 0, 10);

        _bottomShift.X = placement.BottomPillOffsetX;

        // Runs after _chrome is set, so pager visibility and arrows follow the new offset.
        Refresh();
    }

    private void Refresh()
    {
        // True only when a quick field exists and is open.
        var fullSizeOpen = _context.QuickField?.IsOpen ?? false;

        _chat.IsActive = fullSizeOpen;
        // Null when there is no quick field, since the chat then opens elsewhere instead of
        // expanding.
        _chat.IsExpanded = _context.QuickField is not null ? fullSizeOpen : null;
        _chat.Surface.Badge = BubbleClusterView.UnreadBadge(_session.Chat.UnreadCount);
        SetLabel(_chat, _l["floating.chat"]);

        var shares = LocalShares;
        // Chooses between the start menu and the menu for managing shares, from the count of this
        // app's shares and whether more can start.
        var shareControl = BubbleClusterView.ShareControlShown(shares.Count, _session.CanShareMoreScreens);

        _shareStart.Visibility = shareControl.IsStartMenu ? Visibility.Visible : Visibility.Collapsed;
        _shareStart.Label = _l["floating.shareScreen"];
        _shareStart.IsMenuEnabled = shareControl.IsStartEnabled;

        _shareMenu.Visibility = shareControl.IsStartMenu ? Visibility.Collapsed : Visibility.Visible;
        // The managing menu is closed when it is hidden, so it does not stay open out of sight.
        if (shareControl.IsStartMenu)
        {
            _shareMenu.Close();
        }

        _shareSurface.Badge = BubbleClusterView.ShareBadge(shares.Count);
        SetLabel(_shareMenu, _l["room.controls.screenShareMenu"]);

        var recordingBlocked = _session.IsRecordingBlockedByPlan;
        // Shown only when recording is allowed and not already running.
        _record.Visibility =
            _session.CanRecord && !_session.IsRecording
                ? Visibility.Visible
                : Visibility.Collapsed;
        _record.Surface.IsBlocked = recordingBlocked;
        // Disabled while a recording change is in progress, unless recording is blocked: with
        // blocked true the button stays enabled, so a click still shows the plan notice.
        _record.IsEnabled = !_session.IsChangingRecording || recordingBlocked;
        SetLabel(
            _record,
            recordingBlocked
                ? _l["room.controls.recordingUnavailable"]
                : _l["room.controls.startRecording"]);

        // The pager is created the first time IsShown holds, then only updated, and removed once
        // it no longer holds. Its callbacks read _chrome at click time, so they act on the newest
        // chrome.
        if (_chrome is { } chrome && BubbleClusterView.Pager.IsShown(chrome.MaximumOffset))
        {
            var canGoBack = BubbleClusterView.Pager.CanGoBack(chrome.Offset);
            var canGoForward = BubbleClusterView.Pager.CanGoForward(chrome.Offset, chrome.MaximumOffset);
            if (_pager is null)
            {
                _pager = new(
                    _l,
                    canGoBack,
                    canGoForward,
                    () => _chrome?.Back(),
                    () => _chrome?.Forward());
                _pagerSlot.Children.Add(_pager);
            }
            else
            {
                _pager.Update(canGoBack, canGoForward);
            }
        }
        else if (_pager is not null)
        {
            _pagerSlot.Children.Clear();
            _pager = null;
        }

        var mic = _session.IsMicrophoneEnabled;
        _mic.Surface.Icon = mic ? TaltenorIcon.MicrophoneRegular : TaltenorIcon.MicrophoneOffRegular;
        _mic.Surface.IsDanger = !mic;
        SetLabel(_mic, mic ? _l["floating.mute"] : _l["floating.unmute"]);

        var cam = _session.IsCameraEnabled;
        _cam.Surface.Icon = cam ? TaltenorIcon.VideoRegular : TaltenorIcon.VideoOffRegular;
        _cam.Surface.IsDanger = !cam;
        SetLabel(_cam, cam ? _l["floating.stopCamera"] : _l["floating.startCamera"]);

        SetLabel(_react, _l["floating.react"]);
        SetLabel(_full, _l["floating.fullSizeView"]);
        SetLabel(_leave, _l["floating.leaveCall"]);

        PaintReact();
    }

    /// <summary>Set a control's accessible name and hover tooltip.</summary>
    private static void SetLabel(FrameworkElement control, string label)
    {
        // Skipping an unchanged name avoids setting the tooltip again on every Refresh.
        if (AutomationProperties.GetName(control) == label)
        {
            return;
        }

        AutomationProperties.SetName(control, label);

        ToolTipService.SetToolTip(control, label);
    }

    /// <summary>This app's own screen shares, the ones it can stop.</summary>
    private List<Core.Sharing.ScreenShare> LocalShares =>
        _session.ScreenShares.Where(share => _session.LocalShareIds.Contains(share.Id)).ToList();

    /// <summary>The share menu's items.</summary>
    private IReadOnlyList<TaltenorMenuItem> ShareMenuItems() =>
        CallDockMenus.ShareMenuItems(
            _l,
            LocalShares,
            _session.CanShareMoreScreens,
            id => _session.StopScreenShareAsync(id),
            start => _session.StartScreenShare(start),
            async () =>
            {
                // Copy first. Ending a share removes it from the collection.
                foreach (var id in _session.LocalShareIds.ToList())
                {
                    // Stops the shares one at a time, each awaited before the next.
                    await _session.StopScreenShareAsync(id);
                }
            });

    private void OpenReactions()
    {
        // A new popover is built on each open; no tab store is given and hand focus is off.
        _reactAnchor.Open(new ReactionsPopover(
            _session,
            _l,
            onClose: () => _reactAnchor.Close(),
            tabStore: null,
            showsHandFocus: false));

        SetReacting(isReacting: true);
    }

    private void SetReacting(bool isReacting)
    {
        // PaintReact copies this flag to both IsActive and IsExpanded.
        _isReacting = isReacting;
        PaintReact();
    }

    private void PaintReact()
    {
        _react.IsActive = _isReacting;
        _react.IsExpanded = _isReacting;
    }

    /// <summary>Close the reactions picker.</summary>
    public void CloseReactions()
    {
        // The flag is cleared before closing, so the Loaded handler cannot reopen the picker.
        _isReacting = false;
        _reactAnchor.Close();
        PaintReact();
    }

    private IReadOnlyList<TaltenorMenuItem> DeviceItems(
        DeviceKind kind,
        IReadOnlyList<Core.Devices.DeviceOption> options,
        string defaultLabel,
        string settingsLabel)
    {
        // Marks the session's current selection for this kind; choosing a device goes to Select,
        // and the settings item opens the Devices tab.
        return CallDockMenus.DeviceItems(
            options,
            _session.DeviceSettings.Selection(kind),
            defaultLabel,
            settingsLabel,
            id => Select(kind, id),
            () => _context.OnOpenSettings?.Invoke(Core.Settings.SettingsTab.Devices));
    }

    private void Select(DeviceKind kind, string id)
    {
        // The select call is not awaited, and any DeviceKind other than microphone or camera does
        // nothing.
        switch (kind)
        {
            case DeviceKind.Microphone:
                _session.SelectMicrophoneAsync(id);
                break;
            case DeviceKind.Camera:
                _session.SelectCameraAsync(id);
                break;
        }
    }
}
