using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <remarks>
/// The state of the workspace file picker: the searched, paged list of files
/// and the files chosen to attach.
///
/// <c>LoadsItself</c> is false for a model built with <see cref="Seeded"/>,
/// which has no backend and never loads.
/// </remarks>
public sealed class WorkspaceFilePickerModel : ObservableObject
{
    /// <summary>The session's call for one page of files.</summary>
    private readonly Func<string, string?, Task<Paginated<AttachableFile>>> _page;
    private readonly Func<IReadOnlyList<string>, Task> _attach;

    /// <summary>
    /// This holds the pending search delay. Each new search text cancels it, so only the latest
    /// text goes on to load.
    /// </summary>
    private CancellationTokenSource? _searchWait;

    public WorkspaceFilePickerModel(Func<string, string?, Task<Paginated<AttachableFile>>> page, Func<IReadOnlyList<string>, Task> attach, bool loadsItself = true)
    {
        _page = page;
        _attach = attach;
        LoadsItself = loadsItself;
    }

    public static WorkspaceFilePickerModel For(CallSession session) => new(
        (query, cursor) => session.AttachableFilesAsync(query, cursor),
        picked => session.AttachWorkspaceFilesAsync(picked));

    /// <remarks>
    /// Every state is seedable, with no backend behind it.
    /// </remarks>
    public static WorkspaceFilePickerModel Seeded(IReadOnlyList<AttachableFile> files, IReadOnlyList<string>? picked = null, Phase phase = Phase.Loaded) =>
        new(
            static (_, _) => Task.FromException<Paginated<AttachableFile>>(new OperationCanceledException()),
            _ => Task.CompletedTask,
            loadsItself: false)
        {
            // The initializer sets the state directly. The page call throws if it is ever reached,
            // and loadsItself false keeps StartAsync and SetSearchAsync from calling it.
            Files = files.ToValueList(),
            Picked = (picked ?? []).ToValueList(),
            CurrentPhase = phase,
        };

    public bool LoadsItself { get; }

    public string Search
    {
        get;
        private set => SetProperty(ref field, value);
    } = "";

    /// <remarks>
    /// What the loaded page was asked for, trimmed: the typed search only
    /// counts once it has actually been fetched.
    /// </remarks>
    public string AppliedSearch
    {
        get;
        private set => SetProperty(ref field, value);
    } = "";

    public ValueList<AttachableFile> Files
    {
        get;
        private set => SetProperty(ref field, value);
    } = ValueList<AttachableFile>.Empty;

    /// <remarks>Non-null means there is a page after the ones loaded.</remarks>
    public string? NextCursor
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public Phase CurrentPhase
    {
        get;
        private set => SetProperty(ref field, value);
    } = Phase.Loading;

    /// <remarks>In the order they were chosen.</remarks>
    public ValueList<string> Picked
    {
        get;
        private set => SetProperty(ref field, value);
    } = ValueList<string>.Empty;

    public bool IsAttaching
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public bool AttachFailed
    {
        get;
        private set => SetProperty(ref field, value);
    }

    public bool IsPicked(string id) => Picked.Contains(id);

    /// <remarks>Once ten files are picked, no other file can be picked.</remarks>
    public bool IsDisabled(string id) => !IsPicked(id) && Picked.Count >= 10;

    /// <remarks>Disabled while empty and while the attach request is in flight.</remarks>
    public bool CanAttach => Picked.Count > 0 && !IsAttaching;

    public string AttachLabel(Localization l) => Picked.Count == 0
        ? l["chat.workspaceFiles.attach"]
        : l.FormatCount("chat.workspaceFiles.attachCount", Picked.Count);

    /// <remarks>Empty once something is picked and nothing failed.</remarks>
    public string Summary(Localization l)
    {
        if (AttachFailed)
        {
            return l["chat.workspaceFiles.attachError"];
        }

        return Picked.Count == 0 ? l["chat.workspaceFiles.nothingSelected"] : "";
    }

    public void Toggle(string id)
    {
        // Removing keeps the others in their chosen order. A new pick beyond ten is ignored,
        // matching IsDisabled.
        if (Picked.Contains(id))
        {
            Picked = Picked.Where(picked => picked != id).ToValueList();
        }
        else if (Picked.Count < 10)
        {
            Picked = Picked.Append(id).ToValueList();
        }
    }

    /// <remarks>The first load is immediate, unlike a search after it.</remarks>
    public Task StartAsync() => LoadsItself ? LoadAsync(reset: true) : Task.CompletedTask;

    public async Task SetSearchAsync(string search, TimeProvider? time = null)
    {
        // Equal text does nothing, and a delay already under way keeps running.
        if (search == Search)
        {
            return;
        }

        Search = search;
        _searchWait?.Cancel();
        if (!LoadsItself)
        {
            return;
        }

        var wait = new CancellationTokenSource();
        _searchWait = wait;
        try
        {
            // Text equal to the applied search loads at once. AppliedSearch is trimmed, so text
            // with extra spaces still waits.
            if (search != AppliedSearch)
            {
                await Task.Delay(Debounce, time ?? TimeProvider.System, wait.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // This catches a cancel that lands after the delay has already finished, so the superseded
        // text never loads.
        if (!wait.IsCancellationRequested)
        {
            await LoadAsync(reset: true);
        }
    }

    public Task LoadMoreAsync() => LoadAsync(reset: false);

    /// <summary>
    /// A result is applied only while the search that asked for it is still
    /// the current one.
    /// </summary>
    public async Task LoadAsync(bool reset)
    {
        // The query is captured before awaiting, so the result can be checked against Search when
        // it arrives.
        var query = Search;
        if (!reset)
        {
            // More is loaded only from a settled Loaded phase with a cursor. A load in flight, a
            // failed load or the last page does nothing.
            if (CurrentPhase != Phase.Loaded || NextCursor is null)
            {
                return;
            }
        }

        CurrentPhase = Phase.Loading;
        try
        {
            var page = await _page(query, reset ? null : NextCursor);
            // A stale page changes nothing. The phase stays Loading for the newer load to settle.
            if (query != Search)
            {
                return;
            }

            Files = reset ? page.Items : Files.Concat(page.Items).ToValueList();
            NextCursor = page.NextCursor;
            // This is trimmed, while Search keeps the text as typed.
            AppliedSearch = query.Trim();
            CurrentPhase = Phase.Loaded;
        }
        catch (Exception) when (query == Search)
        {
            if (reset)
            {
                Files = ValueList<AttachableFile>.Empty;
            }

            CurrentPhase = Phase.Failed;
        }
        catch (Exception)
        {
            // A page from a search the member has since retyped: no state at all.
        }
    }

    /// <returns>
    /// Whether it attached. A failure keeps the selection, so repeating the
    /// tap is the recovery.
    /// </returns>
    public async Task<bool> AttachAsync()
    {
        if (!CanAttach)
        {
            return false;
        }

        IsAttaching = true;
        AttachFailed = false;
        // Toggling during the request replaces Picked, so the request sends the list as it was
        // when attach began.
        var picked = Picked;
        try
        {
            await _attach(picked);
            // The selection is not cleared on success.
            IsAttaching = false;
            return true;
        }
        catch (Exception)
        {
            IsAttaching = false;
            AttachFailed = true;
            return false;
        }
    }

    public static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

    public enum Phase
    {
        Loading,
        Loaded,
        Failed,
    }
}

/// <remarks>
/// The row subtitle of an attachable file: its source, date and size.
/// </remarks>
public static class WorkspaceFileMeta
{
    public static string Text(AttachableFile file, Localization l, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var size = FileSizeText.String(file.SizeBytes, l.FormattingCulture);
        var date = Date(file.CreatedAt, l, now, zone);
        return file.Source is null
            ? l.Format("chat.workspaceFiles.metaNoSource", date, size)
            : l.Format("chat.workspaceFiles.meta", file.Source, date, size);
    }

    public static string Date(DateTimeOffset date, Localization l, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        // Both instants go into the same zone, so "today" is the calendar day in that zone, not in
        // UTC.
        var local = TimeZoneInfo.ConvertTime(date, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone);
        if (local.Date == today.Date)
        {
            return l["chat.workspaceFiles.today"];
        }

        var culture = l.FormattingCulture;
        // The year is added only for a file from another year than now.
        return local.ToString(local.Year == today.Year ? DayMonth(culture) : DayMonth(culture) + " yyyy", culture);
    }

    /// <summary>German writes the day ordinal; the others do not.</summary>
    private static string DayMonth(System.Globalization.CultureInfo culture) =>
        culture.TwoLetterISOLanguageName switch
        {
            "de" => "d. MMM",
            _ => "d MMM",
        };
}
