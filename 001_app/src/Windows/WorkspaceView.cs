using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.Windows;
using Tokens = Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core;

namespace Taltenor.App.Windows;

/// <summary>
/// The signed-in screen: the branded navigation sidebar beside the center column that
/// holds the rooms, the corner feedback button, and the notices about an ended call, a
/// failed link or a room action that did not save. The client reads workspaces, rooms and
/// pages from the API.
/// </summary>
internal sealed class WorkspaceView : Grid
{
    private readonly MainWindowModels _models;
    private readonly Localization _l;
    private readonly CallSession? _call;
    private readonly CallRatingPrompt? _rating;

    private readonly SidebarShell _sidebar = new();
    private readonly Grid _column = new();
    private readonly RoomsOverview _overview;
    private readonly FeedbackCorner _corner;
    private readonly StackPanel _notices = new()
    {
        Spacing = 8,
        Margin = new Thickness(0, 16, 0, 0),
        VerticalAlignment = VerticalAlignment.Top,
    };

    private WorkspaceBackground? _background;
    private string? _backgroundKey;
    private string? _sidebarKey;
    private string? _selectedId;
    private bool _isMeetingsPanelOpen;
    private bool _compact = SharedDefaults.Store.GetBool("sidebar.compact");
    private RoomActionFailure? _roomFailure;
    private ScheduledMeetingsPanelHost? _meetingsPanel;
    private DispatcherQueueTimer? _minute;
    /// <summary>The notices currently shown, keyed by what they say and in which language,
    /// so that a notice already on screen is reused rather than rebuilt.</summary>
    private readonly Dictionary<string, NoticeBanner> _shownNotices = new();
    private readonly ModalPresenter<WebModal> _modals;
    private int _waitingCount;
    private (string? Workspace, int Revision)? _waitingKey;
    private int _waitingGeneration;

    public WorkspaceView(MainWindowModels models, CallSession? call = null,
        CallRatingPrompt? rating = null)
    {
        _models = models;
        _l = models.Localization;
        _call = call;
        _rating = rating;
        _modals = new(
            ShowModal,
            modal => WebModalHost.Dismiss(this, modal)
        );
        Background = WebPaint.Brush(Tokens.Colors.Bg);

        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _sidebar.SetCompact(_compact, false);
        Children.Add(_sidebar);

        Grid.SetColumnSpan(_notices, 2);
        _notices.HorizontalAlignment = HorizontalAlignment.Right;
        Canvas.SetZIndex(_notices, 5);
        Children.Add(_notices);

        Grid.SetColumn(_column, 1);
        _overview = new(OverviewInputs(), _l);
        _column.Children.Add(_overview);
        _corner = new FeedbackCorner(rating, models.Api, _l, OpenReport);
        _column.Children.Add(_corner);

        Children.Add(_column);
        _selectedId = models.Workspaces?.Selected?.Id;
        Redraw();
        // The window stays open across sign-out and back in, and this screen swaps in fresh
        // on sign-in, so the language is followed while the screen is up instead of being
        // read when it is built.
        LocalizationEnvironment.Follow(this, _l, Redraw);

        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        _models.Session.PropertyChanged += OnModelChanged;
        _models.LinkNotices.PropertyChanged += OnModelChanged;
        if (_models.Workspaces is { } w) w.PropertyChanged += OnWorkspacesChanged;
        if (_models.Presence is { } p)
        {
            p.PropertyChanged += OnModelChanged;
            p.Store.PropertyChanged += OnModelChanged;
        }
        if (_call is not null) _call.PropertyChanged += OnCallChanged;
        _minute ??= DispatcherQueue.CreateTimer();
        _minute.Interval = TimeSpan.FromMinutes(1)
            - TimeSpan.FromSeconds(DateTimeOffset.Now.Second);
        _minute.IsRepeating = false;
        _minute.Tick += OnMinute;
        _minute.Start();
        Redraw();
    }

    private void Detach()
    {
        _models.Session.PropertyChanged -= OnModelChanged;
        _models.LinkNotices.PropertyChanged -= OnModelChanged;
        if (_models.Workspaces is { } w) w.PropertyChanged -= OnWorkspacesChanged;
        if (_models.Presence is { } p)
        {
            p.PropertyChanged -= OnModelChanged;
            p.Store.PropertyChanged -= OnModelChanged;
        }
        if (_call is not null) _call.PropertyChanged -= OnCallChanged;
        if (_minute is not null)
        {
            _minute.Stop();
            _minute.Tick -= OnMinute;
        }
        _waitingKey = null;
    }

    private void OnMinute(DispatcherQueueTimer timer, object? args)
    {
        // Fires again at the start of the next minute, and redraws the grid so that times
        // shown on the cards move on with the clock.
        timer.Interval = TimeSpan.FromMinutes(1) - TimeSpan.FromSeconds(DateTimeOffset.Now.Second);
        timer.Start();
        RedrawGrid();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args) => Redraw();

    private void OnCallChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The grid reads the live call to show Knocking on the room being asked into.
        if (args.PropertyName is nameof(CallSession.CurrentState) or null) Redraw();
    }

    private void OnWorkspacesChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(WorkspaceStore.Selected)) OnSelectionChanged();
        Redraw();
    }

    /// <summary>Anything scoped to the workspace the user was looking at (a meeting being
    /// edited, a booking window, a ratings question, a knock's failure) does not belong to
    /// the one replacing it.</summary>
    private void OnSelectionChanged()
    {
        var id = _models.Workspaces?.Selected?.Id;
        if (id == _selectedId) return;
        _selectedId = id;
        _isMeetingsPanelOpen = false;
        _roomFailure = null;
        _modals.Dismiss(kind => kind is "meeting" or "roomSettings");
        _rating?.Dismiss();
    }

    /// <summary>Draws the workspace chrome: the sidebar (brand, identity, workspaces, pages,
    /// profile), the rooms grid, and the notices.</summary>
    private void Redraw()
    {
        RefreshWaitingCountIfNeeded();
        RedrawSidebar();
        RedrawGrid();
        RedrawNotices();
        // The meetings panel is keyed to the selected workspace: closed and reopened on the
        // next open, not redrawn every time the grid is.
        RedrawPanel();
        _ = LoadBackgroundAsync();
    }

    private void RedrawSidebar()
    {
        var all = _models.Workspaces?.Workspaces ?? ValueList<Workspace>.Empty;
        var selected = _models.Workspaces?.Selected;
        var user = _models.Session.User;
        // Every input the sidebar reads, so nothing rebuilds unless one of them differs.
        var key = string.Join("\u001F", all.Select(w => $"{w.Id}\u001E{w.Name}\u001E{w.Plan}"))
            + $"\u001D{selected?.Id}\u001E{selected?.Name}\u001E{selected?.Plan}"
            + $"\u001D{user?.DisplayName}\u001E{user?.Email}\u001E{user?.AvatarUrl}"
            + $"\u001D{_l.Language}\u001D{_waitingCount}\u001D{_compact}";
        if (key == _sidebarKey) return;
        _sidebarKey = key;

        _sidebar.Label = selected?.Name ?? _l["workspace.sidebar.workspaces"];
        _sidebar.Column = new SidebarWorkspaceColumn(all, selected?.Id, _l, Select,
            () => Present("createWorkspace", close => MainWindowHooks.CreateWorkspaceModal(_models, close)));
        _sidebar.Heading = selected is null
            ? null
            : new SidebarWorkspaceName(selected.Name, _compact, ToggleView, _l);
        _sidebar.Body = selected is null
            ? null
            : new SidebarPageList(selected.Name, selected.Plan, _l, OpenPage, _waitingCount, _compact);
        _sidebar.Footer = SidebarUserPill.Make(user?.DisplayName ?? "", user?.Email ?? "",
            AppEnvironment.ResolveAvatarUrl(user?.AvatarUrl, null), _l,
            _models.Actions.OpenSettings,
            () => Leaving(() => { _ = _models.Session.SignOutAsync(); }),
            _compact);
    }

    /// <summary>Switches between the full sidebar and the one-column rail, and keeps the
    /// choice for the next launch.</summary>
    private void ToggleView()
    {
        _compact = !_compact;
        global::System.Text.Json.JsonSerializerOptions? options = null;
        SharedDefaults.Store.Set("sidebar.compact", _compact, options);
        _sidebar.SetCompact(_compact, true);
        RedrawSidebar();
        // Focus leaves whichever element was clicked when it is dismissed, which Narrator
        // read as nothing happening at all.
        _sidebar.FocusViewSwitch();
    }

    private RoomsOverviewInputs OverviewInputs()
    {
        var store = _models.Workspaces;
        var all = store?.Rooms ?? ValueList<Room>.Empty;
        var rooms = Taltenor.Core.Windows.WorkspaceView.GridRooms(all, DateTimeOffset.Now);
        var manage = store?.CanManageRooms ?? false;
        var workspace = store?.Selected;
        return new RoomsOverviewInputs
        {
            Rooms = rooms,
            LockedRooms = _models.Presence?.LockedRooms ?? new HashSet<string>(),
            Occupants = Occupants,
            KnockState = room => Taltenor.Core.Windows.WorkspaceView.KnockState(_call?.CurrentState, room.Id),
            CanManage = manage,
            CanCreate = manage,
            WorkspaceSlug = workspace?.Slug,
            OnOpen = _models.Actions.OpenRoom,
            OnCreate = () =>
            {
                if (store?.Selected is { } target)
                    Present("createRoom", close => MainWindowHooks.CreateRoomModal(_models, target, close));
            },
            OnJoinByLink = () => Present("joinByLink",
                close => MainWindowHooks.JoinByLinkModal(_models, store?.Selected, close)),
            OnTogglePin = TogglePin,
            OnOpenRoomSettings = room =>
            {
                if (store?.Selected is { } target)
                    Present("roomSettings",
                        close => MainWindowHooks.RoomSettingsModal(_models, target, room, close));
            },
            OnDeleteRoom = DeleteInstantRoom,
            IsScheduledMeetingsOpen = _isMeetingsPanelOpen,
            OnToggleScheduledMeetings = workspace is null ? null : () =>
            {
                _isMeetingsPanelOpen = !_isMeetingsPanelOpen;
                RedrawGrid();
                RedrawPanel();
            },
            OnEditMeeting = OpenMeeting,
            OnStartInstantRoom = _models.Actions.StartInstantRoom,
            IsStartingInstantRoom = store?.IsStartingInstantRoom ?? false,
            CurrentUserId = _models.Session.User?.Id,
            OverBackground = _background is not null,
        };
    }

    private void RedrawGrid()
    {
        var inputs = OverviewInputs();
        _overview.Update(inputs);
        // A second page puts the page buttons at the foot of the canvas, and the corner
        // button moves up off them rather than overlapping them.
        var pages = Taltenor.Core.Windows.RoomsOverview.PageCount(inputs.Rooms.Count, inputs.CanCreate);
        _corner.Margin = new Thickness(0, 0, 24,
            Taltenor.Core.Windows.WorkspaceView.FeedbackCornerBottom(pages));
    }

    private void RedrawNotices()
    {
        // The list is rebuilt from the same sources on every redraw, so a notice is reused
        // rather than rebuilt, and one arriving mid-call slides in instead of appearing and
        // shoving the grid down at once.
        var wanted = new List<(string Key, Func<NoticeBanner> Make)>();
        if (_call?.CurrentState is CallSession.State.Failed failed)
            wanted.Add(($"ended:{failed.Reason}:{_l.Language}", () => new NoticeBanner(
                _l["room.ended.title"], failed.Reason.Message(_l), null, null,
                _l["room.ended.dismiss"], () => _call.AcknowledgeEnding())));
        if (_models.LinkNotices.Notice is { } notice)
            wanted.Add(($"link:{notice}:{_l.Language}", () => new NoticeBanner(
                _l["workspace.joinByLink.linkFailedTitle"], notice.Failure.Text(_l),
                notice.ActionKey is { } actionKey ? _l[actionKey] : null,
                notice.ActionKey is null ? null : _models.LinkNotices.Act,
                _l["room.ended.dismiss"], _models.LinkNotices.Clear)));
        if (_roomFailure is { } failure)
            wanted.Add(($"room:{failure}:{_l.Language}", () => new NoticeBanner(
                RoomActionFailures.Title(failure).Text(_l), RoomActionFailures.TryAgain.Text(_l), null, null,
                _l["room.ended.dismiss"], () => ShowRoomFailure(null))));
        var keys = wanted.Select(w => w.Key).ToHashSet();
        foreach (var key in _shownNotices.Keys.Where(key => !keys.Contains(key)).ToList())
        {
            var banner = _shownNotices[key];
            _shownNotices.Remove(key);
            // Out the way as it fades, so the banners below rise into the space it left.
            if (banner.RenderTransform is TranslateTransform bumpedOut)
                Slide(bumpedOut, -banner.ActualHeight, 0.12);
            WebPaint.AnimateOpacity(banner, 0, 0.12, () => _notices.Children.Remove(banner));
        }
        var position = 0;
        foreach (var (key, make) in wanted)
        {
            if (!_shownNotices.TryGetValue(key, out var banner))
            {
                banner = make();
                _shownNotices[key] = banner;
                banner.Opacity = IsLoaded ? 0 : 1;
                // The offset starts at the banner's own height, so it is the height that
                // pushes the banners below it down, and the slide back to zero is what
                // makes them rise again.
                var slide = new TranslateTransform();
                banner.RenderTransform = slide;
                _notices.Children.Insert(Math.Min(position, _notices.Children.Count), banner);
                if (IsLoaded)
                {
                    WebPaint.AnimateOpacity(banner, 1, 0.12, null);
                    var placed = banner;
                    SizeChangedEventHandler? measured = null;
                    measured = (_, args) =>
                    {
                        if (args.NewSize.Height <= 0) return;
                        placed.SizeChanged -= measured;
                        slide.Y = -args.NewSize.Height;
                        Slide(slide, 0, 0.12);
                    };
                    banner.SizeChanged += measured;
                }
            }
            position++;
        }
    }

    /// <summary>Animates a banner's offset to <paramref name="to"/>, holding it there
    /// once the animation is over.</summary>
    private static void Slide(TranslateTransform slide, double to, double seconds)
    {
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = to,
            KeySpline = WebPaint.EaseOut(),
        });
        Storyboard.SetTarget(animation, slide);
        Storyboard.SetTargetProperty(animation, nameof(TranslateTransform.Y));
        var storyboard = new Storyboard { Children = { animation } };
        // Set once the animation completes, so the offset stays at its end value.
        storyboard.Completed += (_, _) => slide.Y = to;
        storyboard.Begin();
    }

    /// <summary>Keeps the meetings pane open or closed in step with its toggle.</summary>
    private void RedrawPanel()
    {
        var workspace = _models.Workspaces?.Selected;
        if (!_isMeetingsPanelOpen || workspace is null)
        {
            if (_meetingsPanel is not null)
            {
                _column.Children.Remove(_meetingsPanel);
                _meetingsPanel = null;
            }
            return;
        }
        // Already open. The contents own themselves (the list loads once, on entry), so
        // redrawing them would only stamp the list back over the edit it is open for.
        if (_meetingsPanel is not null) return;
        // No panel to show, so the toggle comes back up.
        if (MainWindowHooks.ScheduledMeetingsPanel(
            _models,
            workspace,
            modal => PresentHanded("meeting", modal)) is not FrameworkElement content)
        {
            _isMeetingsPanelOpen = false;
            return;
        }
        _meetingsPanel = new ScheduledMeetingsPanelHost(
            content,
            () => _overview.ScheduledMeetingsButton,
            CloseMeetingsPanel
        );
        Canvas.SetZIndex(_meetingsPanel, 3);
        _column.Children.Insert(_column.Children.IndexOf(_overview), _meetingsPanel);
    }

    /// <summary>Clicking outside the pane hands it over here rather than to whatever the
    /// user clicked; the next open rebuilds the pane fresh.</summary>
    private void CloseMeetingsPanel()
    {
        if (!_isMeetingsPanelOpen) return;
        _isMeetingsPanelOpen = false;
        RedrawGrid();
        RedrawPanel();
    }

    /// <summary>Shows the workspace's own home image (Settings -> Branding) behind the
    /// grid, and clears it when the workspace has none.</summary>
    private async Task LoadBackgroundAsync()
    {
        var key = _models.Workspaces?.Selected?.Branding?.HomeImageUrl;
        if (key == _backgroundKey) return;
        _backgroundKey = key;
        var picture = key is null ? null : await BrandingPictures.PictureAsync(key);
        // The same image as a surface for the sidebar.
        var logo = key is null ? null : await BrandingPictures.SurfaceAsync(key);
        // Changed while the images were loading; the next one owns the background.
        if (key != _backgroundKey) return;
        SetBackground(picture);
        _sidebar.Picture = logo;
    }

    /// <summary>Swaps the background image to <paramref name="picture"/>, or clears
    /// it.</summary>
    internal void SetBackground(ImageSource? picture)
    {
        if (_background is not null) _column.Children.Remove(_background);
        _background = picture is null ? null : new WorkspaceBackground(picture);
        if (_background is not null) _column.Children.Insert(0, _background);
        RedrawGrid();
    }

    /// <summary>Runs <paramref name="go"/> at once outside a call, and asks first to leave
    /// the call when there is one.</summary>
    private void Leaving(Action go)
    {
        if (_call?.IsInCall != true) { go(); return; }
        Present("confirmLeave", close => MainWindowHooks.ConfirmLeaveCallModal(_models, go, close));
    }

    private void Select(Workspace workspace)
    {
        if (workspace.Id == _models.Workspaces?.Selected?.Id) return;
        Leaving(() => _ = _models.Workspaces?.SelectAsync(workspace));
    }

    /// <summary>Opens the hosted workspace page for <paramref name="page"/>, keyed off the page
    /// rather than its label.</summary>
    private void OpenPage(SidebarPage page)
    {
        if (AppSidebar.WebPage(page) is { } path) OpenWorkspacePage(path);
    }

    /// <summary>
    /// Recounts waiting knocks when the selected workspace or presence revision changes.
    /// </summary>
    private void RefreshWaitingCountIfNeeded()
    {
        var key = (_models.Workspaces?.Selected?.Id, _models.Presence?.JoinRequestsRevision ?? 0);
        if (_waitingKey is { } previous && previous == key) return;
        if (_waitingKey?.Workspace != key.Item1) _waitingCount = 0;
        _waitingKey = key;
        _ = RefreshWaitingCountAsync(key.Item1);
    }

    private async Task RefreshWaitingCountAsync(string? workspaceId)
    {
        var generation = ++_waitingGeneration;
        if (workspaceId is null || _models.Api is not { } api)
        {
            SetWaitingCount(0);
            return;
        }

        var waiting = 0;
        try { waiting = (await api.JoinRequestCountAsync(workspaceId)).Waiting; }
        catch (Exception error)
        {
            Log.Presence($"join request count: fetch failed ({error.GetType().Name})");
        }
        if (generation != _waitingGeneration || _models.Workspaces?.Selected?.Id != workspaceId) return;
        SetWaitingCount(waiting);
    }

    private void SetWaitingCount(int waiting)
    {
        if (_waitingCount == waiting) return;
        _waitingCount = waiting;
        RedrawSidebar();
    }

    /// <summary>Opens the hosted page for the selected workspace in the browser. Nothing
    /// opens when no address can be made for it.</summary>
    private void OpenWorkspacePage(string page)
    {
        Uri? uri = Taltenor.Core.Windows.WorkspaceView.WebWorkspacePage(_models.Workspaces?.Selected?.Slug, page);
        if (uri is not null) _ = global::Windows.System.Launcher.LaunchUriAsync(uri);
    }

    /// <summary>People with the room open right now, when presence is available.</summary>
    private IReadOnlyList<RoomOccupant> Occupants(Room room)
    {
        var presence = _models.Presence;
        if (presence is null) return Array.Empty<RoomOccupant>();
        return Taltenor.Core.Windows.WorkspaceView.Occupants(presence.Store, room.Id, _l["room.bubbles.guest"],
            _l["common.someone"]);
    }

    /// <summary>
    /// Opens the meeting a scheduled room belongs to for editing, loaded from the server.
    /// Nothing local is substituted when the read fails; the failure is shown instead.
    /// </summary>
    private async void OpenMeeting(Room room)
    {
        if (room.Scheduled?.MeetingId is not { } meetingId
            || _models.Api is not { } api
            || _models.Workspaces?.Selected is not { } workspace)
            return;
        var (meeting, failure) = await RoomActionFailures.LoadMeetingAsync(
            () => api.ScheduledMeetingAsync(meetingId));
        if (_models.Workspaces?.Selected?.Id != workspace.Id) return;
        if (meeting is null)
        {
            Log.App("the meeting of a scheduled room did not load");
            ShowRoomFailure(failure);
            return;
        }
        Present("meeting",
            close => MainWindowHooks.ScheduleMeetingModal(_models, workspace, meeting, room, close));
    }

    /// <summary>Toggles a room's pin. A refusal is explained rather than silently changing
    /// nothing.</summary>
    private async void TogglePin(Room room)
    {
        if (_models.Workspaces is not { } store) return;
        var workspace = store.Selected?.Id;
        var failure = await RoomActionFailures.TogglePinAsync(
            room,
            pinned => store.UpdateRoomAsync(room, null, null, pinned),
            () => store.Rooms);
        if (failure is null || store.Selected?.Id != workspace) return;
        Log.App("a room's " + (failure == RoomActionFailure.Pin ? "pin" : "unpin")
            + " did not save");
        ShowRoomFailure(failure);
    }

    private void ShowRoomFailure(RoomActionFailure? failure)
    {
        _roomFailure = failure;
        RedrawNotices();
    }

    private async void DeleteInstantRoom(Room room)
    {
        if (_models.Workspaces is not { } store) return;
        var occupantCount = Occupants(room).Count;
        if (occupantCount > 0)
        {
            Present("deleteRoom",
                close => MainWindowHooks.DeleteInstantRoomModal(_models, room, occupantCount,
                    null, close));
            return;
        }
        try
        {
            await store.DeleteRoomAsync(room);
        }
        catch (Exception error)
        {
            Present("deleteRoom",
                close => MainWindowHooks.DeleteInstantRoomModal(
                    _models,
                    room,
                    1,
                    DeleteRoomFailure.Text(error, _l),
                    close
                )
            );
        }
    }

    /// <summary>Opens the report modal for the feedback corner, and tells the corner when
    /// it closes.</summary>
    private void OpenReport()
    {
        Present("report", close => MainWindowHooks.ReportModal(_models, close),
            onClosed: () => { _corner.IsReportOpen = false; _corner.ReportClosed(); });
        _corner.IsReportOpen = _modals.IsOpen("report");
    }

    /// <summary>
    /// Shows one of this shell's web modals through the modal presenter.
    /// </summary>
    private void Present(string kind, Func<Action, WebModal?> make, Action? onClosed = null) =>
        _modals.Present(kind, make, onClosed);

    /// <summary>Presents a modal a screen made itself, closing the meetings panel
    /// first.</summary>
    private void PresentHanded(string kind, WebModal modal)
    {
        _modals.PresentHanded(
            kind,
            modal,
            (handed, close) => handed.CloseRequested += close,
            CloseMeetingsPanel
        );
    }

    /// <summary>
    /// The modal goes in at a z-index above the grid, every piece of chrome, and the notices
    /// (so nothing paints on top of it), and sits after anything already presented.
    /// </summary>
    private void ShowModal(WebModal modal)
    {
        // Above the grid, the chrome, and the window's other modals, so this modal's scrim
        // covers all of them rather than painting over it.
        Canvas.SetZIndex(modal, 10 + _modals.Open.Count);
        WebModalHost.Present(this, modal);
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        // Reads the feedback card before the grid.
        new ViewAutomationPeer(this, children => FeedbackCorner.ReadCardBeforeGrid(
            children, _corner, _overview));
}
