/*
 * Builds the call's floating control bar and ties each button to an action on the call session:
 * microphone and camera toggles with device pickers, screen sharing, drawing, reactions, chat,
 * recording, lock and leave. The drawing, reaction and recording buttons sit inside PopoverAnchor
 * wrappers, whose Closed event triggers Redraw. While loaded, one handler listens to property
 * changes on the session, its chat, its devices and the view's chat model, and folds each burst of
 * changes into a single Redraw on the dispatcher. The chat button also reports its own position to
 * the chat model whenever layout runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.Core.Settings;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Taltenor.App.Windows;

/// <summary>The call's control bar, a floating glass pill over the stage.</summary>
internal sealed partial class CallDock : GroupPanel
{
    private readonly CallViewContext _context;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly GlassPill _pill = new(6, 4, 0.78, false);
    private readonly GlassControlButton _microphone;
    private readonly GlassControlButton _camera;
    private readonly DeviceQuickPicker _microphonePicker;
    private readonly DeviceQuickPicker _cameraPicker;
    private readonly GlassControlSurface _shareSurface = new(TaltenorIcon.Monitor, 40, false) { IsActive = true };
    /// <summary>
    /// Holds the start menu and the share menu button in one 40 by 40 cell, so the two overlap.
    /// </summary>
    private readonly Grid _share = new();
    private readonly ShareStartMenu _shareStart;
    private readonly TaltenorMenuButton _shareMenu;
    private readonly PopoverAnchor _draw;
    private readonly GlassControlButton _drawButton;
    /// <summary>
    /// Either the hook's events button or an empty 40 by 40 placeholder, which keeps the row's
    /// spacing the same.
    /// </summary>
    private readonly FrameworkElement _events;
    private readonly PopoverAnchor _react;
    private readonly GlassControlButton _reactButton;
    private readonly GlassControlButton _chat;
    private readonly PopoverAnchor _record;
    private readonly GlassControlButton _recordButton;
    private readonly RecordingLiveButton _recordingLive;
    private readonly GlassControlButton _lock;
    private readonly Grid _count = new();
    /// <summary>
    /// Stays null unless the context supplies OnSwitchToFloating.
    /// </summary>
    private readonly GlassPill? _floatingPill;
    private readonly GlassControlButton? _floating;
    private readonly GlassControlButton _leave;
    /// <summary>
    /// The last chat FocusRequest value that moved focus. It starts at 0, so a request value of 0
    /// never moves focus.
    /// </summary>
    private int _lastFocusRequest;
    /// <summary>
    /// Set while a Redraw is waiting on the dispatcher, so further changes do not queue another.
    /// </summary>
    private bool _isRedrawQueued;

    public CallDock(CallViewContext context) : base(false)
    {
        _context = context;
        _session = context.Session;
        _l = context.Localization;
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        Children.Add(_pill);
        var row = _pill.Row;

        _microphone = new GlassControlButton(TaltenorIcon.Microphone, "", 40, false, _l);
        // Flips the microphone to the opposite of its current state. The returned task is not
        // awaited.
        _microphone.Click += (_, _) => _session.SetMicrophoneAsync(!_session.IsMicrophoneEnabled);
        // The picker gets a callback rather than a list, so the device items are built by
        // DeviceItems whenever the picker calls it.
        _microphonePicker = new DeviceQuickPicker(_microphone, "", () => DeviceItems(DeviceKind.Microphone));
        row.Children.Add(_microphonePicker);

        _camera = new GlassControlButton(TaltenorIcon.Camera, "", 40, false, _l);
        _camera.Click += (_, _) => _session.SetCameraAsync(!_session.IsCameraEnabled);
        _cameraPicker = new DeviceQuickPicker(_camera, "", CameraItems);
        row.Children.Add(_cameraPicker);

        _shareStart = new ShareStartMenu(
            TaltenorIcon.Monitor,
            "",
            _l,
            start => _session.StartScreenShare(start),
            40);
        _shareMenu = new TaltenorMenuButton(
            _shareSurface,
            ShareMenuItems,
            TaltenorMenuEdge.Above,
            20)
        {
            Width = 40,
            Height = 40,
            AccessibleFrame = new Rect(0, 0, 40, 40)
        };
        // The surface shows hover only while the menu is also enabled, so a disabled menu never
        // looks hovered.
        _shareMenu.StateChanged += () => _shareSurface.SetHovered(_shareMenu.IsHovered && _shareMenu.IsEnabled);
        _share.Children.Add(_shareStart);
        // Added after the start menu, so in the Grid it draws on top and receives pointer input
        // where the two overlap.
        _share.Children.Add(_shareMenu);
        row.Children.Add(_share);

        _drawButton = new GlassControlButton(TaltenorIcon.Draw, "", 40, false, _l);
        _draw = new PopoverAnchor(_drawButton);
        _drawButton.Click += (_, _) =>
        {
            // Toggles drawing first and then reads the new state, so the tools open only when
            // drawing has just turned on.
            _session.SetDrawingEnabled(!_session.IsDrawingEnabled);
            if (_session.IsDrawingEnabled)
            {
                OpenDrawingTools();
            }
            else
            {
                _draw.Close();
            }
        };
        // Closed fires only from a notifying Close, so a popover replaced by Open or dropped on
        // unload does not trigger a Redraw.
        _draw.Closed += Redraw;
        row.Children.Add(_draw);

        _events = CallViewHooks.EventsButton(_session, _l, _context.EventsTray, EventsTrayPlacement.TopCenter, _context.OpenInIsland)
            ?? new Grid { Width = 40, Height = 40 };
        row.Children.Add(_events);

        _reactButton = new GlassControlButton(TaltenorIcon.ReactionAdd, "", 40, false, _l);
        _react = new PopoverAnchor(_reactButton);
        _reactButton.Click += (_, _) =>
        {
            if (_react.IsOpen)
            {
                _react.Close();
            }
            else
            {
                // The popover's own close callback goes through the anchor, so it fires Closed and
                // triggers a Redraw.
                _react.Open(new ReactionsPopover(_session, _l, () => _react.Close(), null, false));
            }
            // Runs after both branches, so opening a popover, which does not raise Closed, still
            // redraws.
            Redraw();
        };
        _react.Closed += Redraw;
        row.Children.Add(_react);

        _chat = new GlassControlButton(TaltenorIcon.Chat, "", 40, false, _l)
        {
            AccessibleFrame = new Rect(0, 0, 40, 40)
        };
        _chat.Click += (_, _) => context.Chat.Toggle();
        // Layout changes move the button without updating the call, so its frame is reported on every layout pass.
        _chat.LayoutUpdated += (_, _) => ReportChatFrame();
        row.Children.Add(_chat);

        _recordButton = new GlassControlButton(TaltenorIcon.Recording, "", 40, false, _l);
        _record = new PopoverAnchor(_recordButton);
        _recordButton.Click += (_, _) => PressRecord();
        _record.Closed += Redraw;
        row.Children.Add(_record);

        _recordingLive = new RecordingLiveButton(_session, _l, 40, RecordingIslandSide.Leading, 6, null);
        row.Children.Add(_recordingLive);

        _lock = new GlassControlButton(TaltenorIcon.Lock, "", 40, false, _l);
        _lock.Click += (_, _) => _session.SetLockedAsync(!_session.IsCallLocked);
        row.Children.Add(_lock);
        row.Children.Add(new GlassPillDivider());
        row.Children.Add(_count);

        // A floating window flips back from this slim bar.
        if (context.OnSwitchToFloating is { } switchToFloating)
        {
            _floatingPill = new GlassPill(2, 2, 0.78, true) { VerticalAlignment = VerticalAlignment.Center };
            _floating = new GlassControlButton(TaltenorIcon.Stop, "", 36, false, _l);
            _floating.Click += (_, _) => switchToFloating();
            _floatingPill.Row.Children.Add(_floating);
            row.Children.Add(_floatingPill);
        }

        _leave = new GlassControlButton(TaltenorIcon.PhoneDown, "", 40, false, _l);
        // Gives the leave button the danger style.
        _leave.Surface.IsDanger = true;
        _leave.Click += (_, _) => context.OnLeave();
        row.Children.Add(_leave);
        // Subscriptions follow load and unload, so each Loaded is paired with an Unloaded and
        // handlers are not added twice.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Draws once at construction so the controls have their state before the dock is loaded;
        // Follow then redraws on localization changes.
        Redraw();
        LocalizationEnvironment.Follow(this, _l, Redraw);
    }

    private void Attach()
    {
        _session.PropertyChanged += OnChanged;
        _session.Chat.PropertyChanged += OnChanged;
        _session.Devices.PropertyChanged += OnChanged;
        _context.Chat.PropertyChanged += OnChanged;
        // Catches up on any changes missed while detached.
        Redraw();
    }

    private void Detach()
    {
        _session.PropertyChanged -= OnChanged;
        _session.Chat.PropertyChanged -= OnChanged;
        _session.Devices.PropertyChanged -= OnChanged;
        _context.Chat.PropertyChanged -= OnChanged;
        // These are notifying closes, so each open popover raises Closed and triggers a Redraw as
        // it goes.
        _react.Close();
        _draw.Close();
        _record.Close();
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The references are compared as objects. A focus request only moves focus and skips the
        // redraw.
        if (sender == (object)_context.Chat && args.PropertyName == "FocusRequest")
        {
            TakeFocusRequest();
            return;
        }
        // Once the plan no longer blocks recording, the blocked-recording popover no longer
        // applies, so it closes. The change still falls through to queue a redraw.
        if (sender == (object)_session && args.PropertyName == nameof(CallSession.IsRecordingBlockedByPlan)
            && !_session.IsRecordingBlockedByPlan)
        {
            _record.Close();
        }
        if (_isRedrawQueued)
        {
            return;
        }
        // The first change queues one Redraw, and later changes return early until it runs. The
        // flag is cleared before Redraw, so a change raised during Redraw queues another.
        _isRedrawQueued = true;
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            _isRedrawQueued = false;
            Redraw();
        });
    }

    private void TakeFocusRequest()
    {
        // Focus moves only when the value differs from the last one handled, so repeated
        // notifications with the same value do not pull focus back to the chat button.
        if (_context.Chat.FocusRequest == _lastFocusRequest)
        {
            return;
        }
        _lastFocusRequest = _context.Chat.FocusRequest;
        _chat.Focus(FocusState.Programmatic);
    }

    private static void SetLabel(Control control, string label)
    {
        // The assistive name and the tooltip always carry the same text.
        AutomationProperties.SetName(control, label);
        ToolTipService.SetToolTip(control, label);
    }

    // A device picker wraps an internal menu button. Name the assistive action as well as the tooltip.
    private static void SetPickerLabel(DeviceQuickPicker picker, string label)
    {
        // Uses the first menu button found inside the picker; if there is none, nothing is
        // labelled.
        var menu = picker.Children.OfType<TaltenorMenuButton>().FirstOrDefault();
        if (menu is null)
        {
            return;
        }
        SetLabel(menu, label);
        // The automation id is the chevron icon's name.
        AutomationProperties.SetAutomationId(menu, TaltenorIcons.Name(TaltenorIcon.ChevronDown));
    }

    // The camera menu leads with the background setting, then the input devices.
    private IReadOnlyList<TaltenorMenuItem> CameraItems()
    {
        // The background entry opens the Camera settings tab. A separator divides it from the
        // device list.
        var items = new List<TaltenorMenuItem>
        {
            TaltenorMenuItem.Command(
                _l["room.controls.background"],
                null,
                true,
                () => _context.OnOpenSettings(SettingsTab.Camera)),
            new TaltenorMenuItem.Separator()
        };
        items.AddRange(DeviceItems(DeviceKind.Camera));
        return items;
    }

    private IReadOnlyList<TaltenorMenuItem> DeviceItems(DeviceKind kind)
    {
        // Only Microphone and Camera reach this method. The kind picks the device list, the
        // default label and the settings label, and both menus route their settings entry to the
        // Devices tab.
        return CallDockMenus.DeviceItems(
            kind == DeviceKind.Microphone ? _session.Devices.Microphones : _session.Devices.Cameras,
            _session.DeviceSettings.Selection(kind),
            kind == DeviceKind.Microphone ? _l["devices.defaultMic"] : _l["devices.defaultCam"],
            kind == DeviceKind.Microphone ? _l["devices.audioSettings"] : _l["devices.videoSettings"],
            id => Select(kind, id),
            () => _context.OnOpenSettings(SettingsTab.Devices));
    }

    private void Select(DeviceKind kind, string id)
    {
        switch (kind)
        {
            // The microphone and camera selections are asynchronous and not awaited; the speaker
            // selection is synchronous.
            case DeviceKind.Microphone:
                _ = _session.SelectMicrophoneAsync(id);
                break;
            case DeviceKind.Camera:
                _ = _session.SelectCameraAsync(id);
                break;
            case DeviceKind.Speaker:
                _session.SelectSpeaker(id);
                break;
        }
    }

    /// <summary>
    /// Keeps the session's share order and includes only shares whose ids are in LocalShareIds.
    /// </summary>
    private List<ScreenShare> LocalShares =>
        _session.ScreenShares.Where(share => _session.LocalShareIds.Contains(share.Id)).ToList();

    private IReadOnlyList<TaltenorMenuItem> ShareMenuItems() =>
        CallDockMenus.ShareMenuItems(
            _l,
            LocalShares,
            _session.CanShareMoreScreens,
            id => _session.StopScreenShareAsync(id),
            start => _session.StartScreenShare(start),
            async () =>
            {
                // Iterates a snapshot of the ids, so the loop does not depend on LocalShareIds
                // staying the same while shares stop. Each stop is awaited before the next one
                // starts.
                foreach (var id in _session.LocalShareIds.ToList())
                {
                    await _session.StopScreenShareAsync(id);
                }
            });

    private void OpenDrawingTools()
    {
        // The popover's close callback turns drawing off before closing, so the session state and
        // the popover stay in step.
        _draw.Open(
            new DrawingToolsPopover(
                _session,
                _l,
                () =>
                {
                    _session.SetDrawingEnabled(false);
                    _draw.Close();
                },
                null));
    }

    private void PressRecord()
    {
        // When recording is blocked by the plan, pressing the button toggles the explanation
        // popover. If RecordingRequiresPlan is null, nothing opens.
        if (_session.IsRecordingBlockedByPlan)
        {
            if (_record.IsOpen)
            {
                _record.Close();
            }
            else if (_session.RecordingRequiresPlan is { } message)
            {
                _record.Open(
                    new RecordingBlockedPopover(
                        message,
                        _l,
                        () => _record.Close()));
            }

            Redraw();
        }
        else if (_session.IsRecording)
        {
            // While recording, a press opens the recording dialog instead of stopping the
            // recording.
            _session.OpenRecordingDialog();
        }
        else
        {
            _ = _session.SetRecordingAsync(true);
        }
    }

    // Posts the chat button's frame relative to its host CallView.
    private void ReportChatFrame()
    {
        // A zero width means layout has not sized the button yet, so no empty frame is posted.
        if (_chat.ActualWidth <= 0)
        {
            return;
        }
        if (FindCallView() is not { } callView)
        {
            return;
        }

        // Maps the button's top-left corner into CallView coordinates. For example, a button at
        // 300,20 inside a dock whose origin is 100,600 in the view gives a frame of 400,620,40,40.
        var origin = _chat.TransformToVisual(callView).TransformPoint(default);
        var frame = new CGRect(origin.X, origin.Y, _chat.ActualWidth, _chat.ActualHeight);
        // The frame is only assigned when it changes, so the layout pass after each move does not
        // reassign the same value.
        if (_context.Chat.ToggleFrame != frame)
        {
            _context.Chat.ToggleFrame = frame;
        }
    }

    private CallView? FindCallView()
    {
        // Walks up the visual tree from the dock and returns the nearest CallView ancestor, or
        // null if there is none.
        for (DependencyObject? current = this; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is CallView callView)
            {
                return callView;
            }
        }
        return null;
    }
}
