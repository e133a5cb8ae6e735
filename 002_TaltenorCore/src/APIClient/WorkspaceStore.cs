/*
 * Keeps the signed-in user's workspaces, the selected workspace, the user's role in it and its
 * sorted room list as observable properties, all filled through the workspaces API. LoadAsync
 * fetches the workspace list, picks a target and hands it to SelectAsync, which reloads rooms and
 * fetches the role at the same time. The _selection counter is shared by SelectAsync,
 * ReloadRoomsAsync, DropSelection and Clear, and lets results that arrive late be dropped once the
 * selection has moved on. Room edits call the API first, then rebuild Rooms through Sorted so the
 * order holds.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.APIClient;

/// <summary>The signed-in user's workspaces and current room list.</summary>
public sealed class WorkspaceStore : ObservableObject
{
    private ValueList<Workspace> _workspaces = ValueList<Workspace>.Empty;
    public ValueList<Workspace> Workspaces { get => _workspaces; private set => SetProperty(ref _workspaces, value); }
    private Workspace? _selected;
    public Workspace? Selected { get => _selected; private set => SetProperty(ref _selected, value); }
    private ValueList<Room> _rooms = ValueList<Room>.Empty;
    public ValueList<Room> Rooms { get => _rooms; private set => SetProperty(ref _rooms, value); }
    private WorkspaceRole? _role;
    public WorkspaceRole? Role { get => _role; private set => SetProperty(ref _role, value); }
    private bool _hasLoaded;
    public bool HasLoaded { get => _hasLoaded; private set => SetProperty(ref _hasLoaded, value); }
    /// <summary>
    /// False until a workspace list has been fetched successfully; a later failed fetch leaves
    /// HasLoaded and Workspaces as they were.
    /// </summary>
    public bool HasNoWorkspace => HasLoaded && Workspaces.Count == 0;
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }
    private string? _loadError;
    public string? LoadError { get => _loadError; private set => SetProperty(ref _loadError, value); }
    private bool _isStartingInstantRoom;
    /// <summary>
    /// The setter is public and the store never sets this flag itself, so callers own its value.
    /// </summary>
    public bool IsStartingInstantRoom { get => _isStartingInstantRoom; set => SetProperty(ref _isStartingInstantRoom, value); }

    public Action<Workspace>? OnWorkspaceChange { get; set; }
    public Action? OnNoWorkspace { get; set; }
    /// <summary>
    /// Supplies occupant counts keyed by room id for sorting; when unset, every room counts as
    /// zero.
    /// </summary>
    public Func<IReadOnlyDictionary<string, int>>? OccupancySnapshot { get; set; }

    private const string LastWorkspaceKey = "lastWorkspaceId";
    private readonly WorkspacesAPI _api;
    private readonly TaltenorDefaults _defaults;
    private readonly Localization? _localization;
    /// <summary>
    /// Selection generation. It is bumped on every select, drop and clear, and async work compares
    /// a captured copy with it before writing results.
    /// </summary>
    private int _selection;

    public WorkspaceStore(WorkspacesAPI api, TaltenorDefaults? defaults = null, Localization? localization = null)
    {
        _api = api;
        _defaults = defaults ?? App.SharedDefaults.Store;
        _localization = localization;
    }

    public async Task LoadAsync(string? preferredWorkspaceId = null)
    {
        IsLoading = true;
        LoadError = null;
        try
        {
            // A failed list fetch sets LoadError and returns early; the outer finally still resets
            // IsLoading.
            try
            {
                Workspaces = await _api.ListWorkspacesAsync();
                HasLoaded = true;
            }
            catch (APIError error) { LoadError = error.Message; return; }
            catch (Exception ex) { LoadError = APIError.Transport(ex, AppEnvironment.ApiBaseUrl).Message; return; }

            var remembered = _defaults.GetString(LastWorkspaceKey);
            // Preferred id first, then the persisted id, then the first workspace. For example, if
            // preferred "b" is absent and the remembered "a" is present, "a" is chosen. An empty
            // list yields null.
            var target = Workspaces.FirstOrDefault(c => c.Id == preferredWorkspaceId)
                ?? Workspaces.FirstOrDefault(c => c.Id == remembered)
                ?? Workspaces.FirstOrDefault();
            if (target == null)
            {
                DropSelection();
                return;
            }
            await SelectAsync(target);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Clears selection, role and rooms (used when no workspace remains).
    private void DropSelection()
    {
        // Returns early when nothing is selected, so OnNoWorkspace fires only on the change from a
        // selection to none.
        if (Selected == null) return;
        _selection++;
        Selected = null;
        Role = null;
        Rooms = ValueList<Room>.Empty;
        OnNoWorkspace?.Invoke();
    }

    /// <summary>
    /// A missing role counts as Member, so this is true only for Admin or any role whose numeric
    /// value is higher.
    /// </summary>
    public bool CanManageRooms => ((int)(Role ?? WorkspaceRole.Member)) >= ((int)WorkspaceRole.Admin);

    public async Task SelectAsync(Workspace workspace)
    {
        // True when the id differs or nothing was selected. Re-selecting the same workspace keeps
        // Role and Rooms visible while they refresh.
        var changed = Selected?.Id != workspace.Id;
        Selected = workspace;
        // The counter is bumped before any await, so calls still running for an earlier selection
        // see a mismatch and discard their results.
        _selection++;
        var selection = _selection;
        if (changed) Role = null;
        _defaults.Set(LastWorkspaceKey, workspace.Id);
        if (changed)
        {
            Rooms = ValueList<Room>.Empty;
            OnWorkspaceChange?.Invoke(workspace);
        }
        // Started without awaiting so the detail request overlaps the room reload. Any failure
        // yields a null role instead of an exception.
        var detail = TryWorkspaceDetailAsync(workspace.Id);
        await ReloadRoomsAsync();
        var resolved = (await detail)?.Role;
        // A newer select or Clear happened during the awaits, so this role is for a stale
        // workspace and is discarded.
        if (selection != _selection) return;
        Role = resolved;
    }

    private async Task<WorkspaceDetail?> TryWorkspaceDetailAsync(string id)
    {
        try { return await _api.WorkspaceDetailAsync(id); } catch (Exception) { return null; }
    }

    private IReadOnlyDictionary<string, int> Occupancy() => OccupancySnapshot?.Invoke() ?? new Dictionary<string, int>();

    public async Task ReloadRoomsAsync()
    {
        var current = Selected;
        if (current == null) return;
        var selection = _selection;
        try
        {
            var rooms = await _api.ListRoomsAsync(current.Id);
            // Drops the room list if the selection changed while the request was in flight; the
            // error paths below apply the same check.
            if (selection != _selection) return;
            Rooms = Sorted(rooms, Occupancy());
            LoadError = null;
        }
        catch (APIError error) { if (selection == _selection) LoadError = error.Message; }
        catch (Exception ex) { if (selection == _selection) LoadError = APIError.Transport(ex, AppEnvironment.ApiBaseUrl).Message; }
    }

    public async Task<Room?> CreateRoomAsync(string name, string slug)
    {
        var current = Selected;
        if (current == null) return null;
        Room created;
        try { created = await _api.CreateRoomAsync(current.Id, name, slug); }
        catch (APIError) { throw; }
        catch (Exception ex) { throw APIError.Transport(ex, AppEnvironment.ApiBaseUrl); }
        Rooms = Sorted(Rooms.Where(c => c.Id != created.Id).Append(created), Occupancy());
        return created;
    }

    public async Task<Room?> CreateInstantRoomAsync()
    {
        var current = Selected;
        if (current == null) return null;
        Room created;
        try { created = await _api.CreateInstantRoomAsync(current.Id); }
        catch (APIError) { throw; }
        catch (Exception ex) { throw APIError.Transport(ex, AppEnvironment.ApiBaseUrl); }
        Rooms = Sorted(Rooms.Where(c => c.Id != created.Id).Append(created), Occupancy());
        return created;
    }

    public async Task<Workspace> CreateWorkspaceAsync(string name, string slug)
    {
        Workspace created;
        try { created = await _api.CreateWorkspaceAsync(name, slug); }
        catch (APIError) { throw; }
        catch (Exception ex) { throw APIError.Transport(ex, AppEnvironment.ApiBaseUrl); }
        // The new id always differs from the current selection, so SelectAsync clears the rooms
        // and fires OnWorkspaceChange.
        Workspaces = Workspaces.Append(created).ToValueList();
        await SelectAsync(created);
        return created;
    }

    public async Task UpdateRoomAsync(Room room, string? name = null, string? slug = null, bool? pinned = null)
    {
        Room updated;
        try { updated = await _api.UpdateRoomAsync(room.Id, name, slug, pinned); }
        catch (Exception) { LoadError = App.WindowsWords.RoomSaveFailed.Text(_localization); return; }
        Rooms = Sorted(Rooms.Select(c => c.Id == updated.Id ? updated : c), Occupancy());
    }

    /// <summary>
    /// Leaves the pinned state unchanged by passing null for it.
    /// </summary>
    public async Task<Room> SaveAsync(Room room, string? name = null, string? slug = null)
    {
        var updated = await _api.UpdateRoomAsync(room.Id, name, slug, null);
        Rooms = Sorted(Rooms.Select(c => c.Id == updated.Id ? updated : c), Occupancy());
        return updated;
    }

    /// <summary>
    /// Only swaps an existing entry by id; a room not in the list is not added.
    /// </summary>
    public void Replace(Room updated)
    {
        Rooms = Sorted(Rooms.Select(c => c.Id == updated.Id ? updated : c), Occupancy());
    }

    public async Task DeleteRoomAsync(Room room)
    {
        await _api.DeleteRoomAsync(room.Id);
        // Runs only after the API delete succeeds; removing an item keeps the remaining order, so
        // no re-sort is needed.
        Rooms = Rooms.Where(c => c.Id != room.Id).ToValueList();
    }

    public void Clear()
    {
        // Bumping the counter makes in-flight loads discard their results. OnNoWorkspace is not
        // raised, and the remembered workspace id stays stored.
        _selection++;
        HasLoaded = false;
        Workspaces = ValueList<Workspace>.Empty;
        Selected = null;
        Role = null;
        Rooms = ValueList<Room>.Empty;
        LoadError = null;
    }

    public static ValueList<Room> Sorted(IEnumerable<Room> rooms, IReadOnlyDictionary<string, int>? occupancy = null)
    {
        var counts = occupancy ?? new Dictionary<string, int>();
        // Pass a fresh occupancy snapshot on each call, since counts change the order.
        return rooms.Order(Comparer<Room>.Create((lhs, rhs) => Compare(lhs, rhs, counts))).ToValueList();
    }

    /// <summary>
    /// Pinned rooms come first, earliest PinnedAt first. Unpinned rooms follow, ordered by more
    /// occupants, then newer CreatedAt, with ordinal Id as the final tie-break. For example,
    /// unpinned A with 3 occupants sorts before unpinned B with 0, even if B is newer.
    /// </summary>
    private static int Compare(Room lhs, Room rhs, IReadOnlyDictionary<string, int> occupancy)
    {
        if (lhs.PinnedAt != null)
        {
            if (rhs.PinnedAt == null) return -1;
            var lhsPinned = lhs.PinnedAt.Value;
            var rhsPinned = rhs.PinnedAt.Value;
            return lhsPinned == rhsPinned ? string.CompareOrdinal(lhs.Id, rhs.Id) : lhsPinned.CompareTo(rhsPinned);
        }
        if (rhs.PinnedAt != null) return 1;
        var lhsCount = occupancy.TryGetValue(lhs.Id, out var a) ? a : 0;
        var rhsCount = occupancy.TryGetValue(rhs.Id, out var b) ? b : 0;
        if (lhsCount != rhsCount) return rhsCount.CompareTo(lhsCount);
        if (lhs.CreatedAt != rhs.CreatedAt) return rhs.CreatedAt.CompareTo(lhs.CreatedAt);
        return string.CompareOrdinal(lhs.Id, rhs.Id);
    }
}
