using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using CoreRoomsOverview = Taltenor.Core.Windows.RoomsOverview;

namespace Taltenor.App.Windows;

/// <summary>Everything the rooms overview shows and does, read afresh on every redraw.</summary>
internal sealed record RoomsOverviewInputs
{
    /// <summary>
    /// Every member has a harmless default: empty lists, no-op actions, nothing locked, no knock.
    /// </summary>
    public IReadOnlyList<Room> Rooms { get; init; } = Array.Empty<Room>();
    public IReadOnlySet<string> LockedRooms { get; init; } = new HashSet<string>();
    public Func<Room, IReadOnlyList<RoomOccupant>> Occupants { get; init; } = _ => Array.Empty<RoomOccupant>();
    public Func<Room, RoomKnockState?> KnockState { get; init; } = _ => null;
    public bool CanManage { get; init; }
    public bool CanCreate { get; init; }
    public string? WorkspaceSlug { get; init; }
    public Action<Room> OnOpen { get; init; } = _ => { };
    public Action OnCreate { get; init; } = () => { };
    public Action OnJoinByLink { get; init; } = () => { };
    public Action<Room> OnTogglePin { get; init; } = _ => { };
    public Action<Room> OnOpenRoomSettings { get; init; } = _ => { };
    public Action<Room> OnDeleteRoom { get; init; } = _ => { };
    public bool IsScheduledMeetingsOpen { get; init; }
    /// <summary>
    /// Null here means the header shows no scheduled-meetings button.
    /// </summary>
    public Action? OnToggleScheduledMeetings { get; init; }
    public Action<Room> OnEditMeeting { get; init; } = _ => { };
    /// <summary>
    /// Null here means the header shows no instant-room button.
    /// </summary>
    public Action? OnStartInstantRoom { get; init; }
    public bool IsStartingInstantRoom { get; init; }
    public string? CurrentUserId { get; init; }
    public bool OverBackground { get; init; }
}

/// <summary>
/// The workspace's rooms: the header with its actions, then the grid of room cards — and the card that
/// creates a room — one page at a time, with the page buttons when there is more than one.
/// </summary>
internal sealed class RoomsOverview : StackPanel
{
    private readonly Localization _l;
    private readonly ContentControl _header = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
    private readonly RoomGridPanel _grid = new();
    private readonly Grid _pagerSlot = new() { Margin = new Thickness(0, 16, 0, 0) };
    private RoomsHeader? _shownHeader;
    private PagerPill? _pager;
    private RoomsOverviewInputs _inputs;
    private int _page;

    public RoomsOverview(RoomsOverviewInputs inputs, Localization l)
    {
        _l = l;
        _inputs = inputs;
        Padding = new Thickness(40, 32, 40, 24);
        // The extra 80 is the 40px left and right padding.
        MaxWidth = CoreRoomsOverview.MaxWidth + 80;
        HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(_header);
        Children.Add(_grid);
        Children.Add(_pagerSlot);
        Update(inputs);
    }

    /// <summary>The scheduled-meetings button the meetings panel anchors to, when the header shows one.</summary>
    public FrameworkElement? ScheduledMeetingsButton => _shownHeader?.ScheduledMeetingsButton;

    /// <summary>Redraws from new inputs, keeping the page (clamped to the new page count).</summary>
    public void Update(RoomsOverviewInputs inputs)
    {
        _inputs = inputs;
        // Rebuilt on every update, so ScheduledMeetingsButton always returns the element now in
        // the tree.
        _shownHeader = new RoomsHeader(inputs, _l);
        _header.Content = _shownHeader;
        int pages = CoreRoomsOverview.PageCount(inputs.Rooms.Count, inputs.CanCreate);
        // Keeps the page the user was on, clamped when rooms were removed, e.g. page 2 with only 2
        // pages left becomes page 1.
        _page = CoreRoomsOverview.CurrentPage(_page, pages);
        _grid.Children.Clear();
        foreach (var cell in CoreRoomsOverview.Cells(inputs.Rooms, _page, inputs.CanCreate))
        {
            // Any cell that is not a room is the create-room card.
            _grid.Children.Add(cell switch
            {
                RoomsOverviewCell.RoomCell(var room) => Card(room),
                _ => new CreateRoomCard(inputs.OnCreate, inputs.OverBackground, _l),
            });
        }
        RedrawPager(pages);
    }

    private FrameworkElement Card(Room room)
    {
        // The card's actions close over this snapshot, so they use the inputs of the update that
        // built the card.
        var inputs = _inputs;
        return new RoomCard(room, inputs.LockedRooms.Contains(room.Id), inputs.Occupants(room), inputs.KnockState(room),
            inputs.CanManage, inputs.WorkspaceSlug,
            () => inputs.OnOpen(room), () => inputs.OnTogglePin(room), () => inputs.OnOpenRoomSettings(room),
            () => inputs.OnDeleteRoom(room),
            room.IsInstant && room.CreatedById is { } creator && creator == inputs.CurrentUserId,
            () => inputs.OnEditMeeting(room), inputs.OverBackground, _l);
    }

    private void RedrawPager(int pages)
    {
        bool back = _page > 0, forward = _page < pages - 1;
        // With one page or none the pager is removed; otherwise the existing pager is updated in
        // place rather than rebuilt.
        if (pages <= 1)
        {
            _pagerSlot.Children.Clear();
            _pager = null;
            return;
        }
        if (_pager is null)
        {
            _pager = new PagerPill(_l, back, forward, () => Turn(-1), () => Turn(1)) { HorizontalAlignment = HorizontalAlignment.Center };
            _pagerSlot.Children.Add(_pager);
        }
        else
        {
            _pager.Update(back, forward);
        }
    }

    private void Turn(int by)
    {
        // Not bounded here; Update clamps the page through CurrentPage.
        _page += by;
        Update(_inputs);
    }
}
