using System.Net;
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>Why a download did not save.</summary>
public enum DownloadFailure
{
    /// <summary>The file is no longer available: its link expired or the server no longer has it.</summary>
    Expired,

    /// <summary>The link or the bytes could not be fetched.</summary>
    Network,

    /// <summary>The bytes could not be written to the Downloads folder.</summary>
    Storage,
}

/// <summary>
/// Saves chat attachments to the Downloads folder: asks for a short-lived link, fetches the bytes,
/// writes them under a name that overwrites nothing, marks them as downloaded and reveals them.
/// Observable, so file cards follow each attachment's state.
/// </summary>
public sealed class FileDownloader : ObservableObject
{
    /// <summary>Where one attachment's download stands.</summary>
    public abstract record DownloadState
    {
        private DownloadState() { }

        public static readonly DownloadState None = new Idle();

        public sealed record Idle : DownloadState;
        public sealed record FetchingLink : DownloadState;
        public sealed record Downloading : DownloadState;
        public sealed record Saved(string Path) : DownloadState;
        public sealed record Failed(DownloadFailure Failure) : DownloadState;
    }

    private readonly string? _folder;
    private readonly Func<Uri, CancellationToken, Task<byte[]>> _fetch;
    private readonly Dictionary<string, DownloadState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _tasks = new(StringComparer.Ordinal);

    /// <param name="folder">Where files are saved; null for the user's Downloads folder.</param>
    /// <param name="fetch">Fetches a link's bytes; null for a plain GET on the shared session.</param>
    public FileDownloader(string? folder = null, Func<Uri, CancellationToken, Task<byte[]>>? fetch = null)
    {
        _folder = folder;
        _fetch = fetch ?? ChatImageStore.FetchBytes;
    }

    /// <summary>Asks the server for the attachment's download link.</summary>
    public Func<ChatAttachment, Task<FileDownloadLink>>? LinkProvider { get; set; }

    /// <summary>Shows a saved file in the file manager.</summary>
    public Action<string>? Reveal { get; set; }

    public IReadOnlyDictionary<string, DownloadState> States => _states;

    public DownloadState State(string attachmentId) =>
        _states.GetValueOrDefault(attachmentId) ?? DownloadState.None;

    /// <summary>
    /// Starts saving <paramref name="attachment"/>. A download under way is left alone; a file
    /// already saved and still there is revealed again instead of fetched twice.
    /// </summary>
    public void Download(ChatAttachment attachment)
    {
        var id = attachment.Id;
        switch (State(id))
        {
            case DownloadState.FetchingLink or DownloadState.Downloading:
                return;
            case DownloadState.Saved saved when File.Exists(saved.Path):
                Reveal?.Invoke(saved.Path);
                return;
        }
        var cancellation = new CancellationTokenSource();
        _tasks[id] = cancellation;
        SetState(id, new DownloadState.FetchingLink());
        _ = RunAsync(attachment, cancellation.Token);
    }

    /// <summary>Stops every download and forgets every state, as the call ends.</summary>
    public void Clear()
    {
        foreach (var task in _tasks.Values) task.Cancel();
        _tasks.Clear();
        if (_states.Count == 0) return;
        _states.Clear();
        OnPropertyChanged(nameof(States));
    }

    private async Task RunAsync(ChatAttachment attachment, CancellationToken cancellation)
    {
        var id = attachment.Id;
        var state = await SaveAsync(attachment, cancellation);
        if (cancellation.IsCancellationRequested) return;
        _tasks.Remove(id);
        SetState(id, state);
        if (state is DownloadState.Saved saved) Reveal?.Invoke(saved.Path);
    }

    private async Task<DownloadState> SaveAsync(ChatAttachment attachment, CancellationToken cancellation)
    {
        FileDownloadLink link;
        byte[] data;
        try
        {
            if (LinkProvider is not { } provider) return new DownloadState.Failed(DownloadFailure.Network);
            link = await provider(attachment);
            if (cancellation.IsCancellationRequested) return DownloadState.None;
            SetState(attachment.Id, new DownloadState.Downloading());
            data = await _fetch(link.Url, cancellation);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return new DownloadState.Failed(IsGone(error) ? DownloadFailure.Expired : DownloadFailure.Network);
        }
        catch (OperationCanceledException)
        {
            return DownloadState.None;
        }
        if (cancellation.IsCancellationRequested) return DownloadState.None;

        try
        {
            var destination = DownloadsFolder.UniqueUrl(_folder ?? DownloadsFolder.Url, DownloadsFolder.SafeFileName(attachment.Name));
            var temporary = destination + ".partial";
            await File.WriteAllBytesAsync(temporary, data, CancellationToken.None);
            File.Move(temporary, destination, overwrite: true);
            ZoneIdentifierMark.Instance.Mark(destination, link.Url);
            return new DownloadState.Saved(destination);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            App.Log.Call($"download {attachment.Id} was not saved: {error.Message}");
            return new DownloadState.Failed(DownloadFailure.Storage);
        }
    }

    /// <summary>The server no longer has the file, or the link to it has run out.</summary>
    private static bool IsGone(Exception error) => error switch
    {
        APIError api => api.Status is 404 or 410,
        HttpRequestException http => http.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone,
        _ => false,
    };

    private void SetState(string id, DownloadState state)
    {
        if (_states.TryGetValue(id, out var existing) && existing == state) return;
        _states[id] = state;
        OnPropertyChanged(nameof(States));
    }
}
