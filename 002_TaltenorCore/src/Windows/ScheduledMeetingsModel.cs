using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;

namespace Taltenor.Core.Windows;

/// <summary>
/// Loads the scheduled meetings of one scope (team or workspace) and backs the create/edit/delete
/// flows. Port of the iOS <c>WorkspaceSchedulingViewModel</c> plus the scope lookups the detail
/// screen needs to open a meeting.
/// </summary>
public sealed class ScheduledMeetingsModel : ObservableObject
{
    private readonly WorkspacesAPI _api;
    private ValueList<ScheduledMeeting> _meetings = ValueList<ScheduledMeeting>.Empty;
    private bool _isLoading;
    private bool _loadFailed;
    private ValueList<WorkspaceMemberSummary> _members = ValueList<WorkspaceMemberSummary>.Empty;

    public ScheduledMeetingsModel(string workspaceId, WorkspacesAPI api)
    {
        WorkspaceId = workspaceId;
        _api = api;
    }

    public string WorkspaceId { get; }

    public ValueList<ScheduledMeeting> Meetings
    {
        get => _meetings;
        private set => SetProperty(ref _meetings, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public bool LoadFailed
    {
        get => _loadFailed;
        private set => SetProperty(ref _loadFailed, value);
    }

    /// <summary>
    /// The people a meeting can be shared with. Loaded on demand the way iOS loads them while
    /// the editor screen is open.
    /// </summary>
    public ValueList<WorkspaceMemberSummary> Members
    {
        get => _members;
        private set => SetProperty(ref _members, value);
    }

    /// <summary>
    /// Raised after a write lands so the enclosing detail model can refresh its own rows.
    /// </summary>
    public Action? OnChanged { get; set; }

    /// <summary>
    /// iOS <c>loadAll</c>. Failure leaves the previous content in place and sets the flag the view
    /// shows instead of the list.
    /// </summary>
    public async Task LoadAsync()
    {
        // The spinner shows only while the list is empty; a refresh keeps the current rows
        // visible.
        IsLoading = Meetings.Count == 0;
        try
        {
            Meetings = await _api.ListScheduledMeetingsAsync(WorkspaceId);
            LoadFailed = false;
        }
        catch
        {
            // Any failure keeps the previous Meetings, so a failed refresh still shows the old
            // list.
            LoadFailed = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public async Task LoadMembersIfNeededAsync()
    {
        // Only a non-empty list is cached; an empty or failed result is fetched again next time.
        if (Members.Count > 0) return;
        try
        {
            Members = await _api.ListMembersAsync(WorkspaceId);
        }
        catch
        {
            Members = ValueList<WorkspaceMemberSummary>.Empty;
        }
    }

    /// <summary>
    /// Loads one meeting by id for the open-from-room flow. The caller builds the
    /// <see cref="ScheduledMeetingModel"/> around it.
    /// </summary>
    public Task<ScheduledMeeting> MeetingAsync(string id) => _api.ScheduledMeetingAsync(id);

    public async Task<ScheduledMeeting> CreateAsync(CreateScheduledMeetingRequest request)
    {
        // A failed write throws to the caller before the refresh, so OnChanged never fires for it.
        var meeting = await _api.CreateScheduledMeetingAsync(WorkspaceId, request);
        await AfterWriteAsync();
        return meeting;
    }

    public async Task<ScheduledMeeting> UpdateAsync(string id, UpdateScheduledMeetingRequest request)
    {
        var meeting = await _api.UpdateScheduledMeetingAsync(id, request);
        await AfterWriteAsync();
        return meeting;
    }

    public async Task DeleteAsync(string id)
    {
        await _api.DeleteScheduledMeetingAsync(id);
        await AfterWriteAsync();
    }

    private async Task AfterWriteAsync()
    {
        // OnChanged runs before the reload, so a handler still sees the old Meetings. LoadAsync
        // swallows its own errors, so a landed write is never reported as failed.
        OnChanged?.Invoke();
        await LoadAsync();
    }
}
