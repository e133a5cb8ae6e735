using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The loaded images of link previews, keyed by the preview and the render
/// that produced it, with each one's loading state.
/// </summary>
public sealed class LinkPreviewImageStore(IChatImageDecoder? decoder = null) : ObservableObject
{
    private readonly IChatImageDecoder _decoder = decoder;

    /// <summary>
    /// Downloads the bytes behind a URL.
    /// </summary>
    public Func<Uri, CancellationToken, Task<byte[]>> Fetch { get; set; } = ChatImageStore.FetchBytes;

    private readonly Dictionary<string, IChatImage> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether each render's image is loading, loaded or failed.
    /// </summary>
    private readonly Dictionary<string, ImageState> _states = new(StringComparer.Ordinal);

    private readonly Dictionary<string, CancellationTokenSource> _tasks = new(StringComparer.Ordinal);

    private IChatImageDecoder Decoder => this._decoder ?? ChatImageDecoding.Default;

    public IReadOnlyDictionary<string, ImageState> States => this._states;

    /// <summary>
    /// Supplies the download link for a preview's image.
    /// </summary>
    public Func<string, CancellationToken, Task<FileDownloadLink>> LinkProvider { get; set; }

    /// <summary>
    /// A render's loaded image
    /// </summary>
    public static string Key(LinkPreview preview)
        => preview.Id + "@" + SwiftDescription.Of(preview.RenderedAt is { } renderedAt ? SecondsSince1970(renderedAt) : 0.0);

    public ImageState? State(LinkPreview preview)
        => this._states.TryGetValue(Key(preview), out var state) ? state : null;

    public IChatImage Image(LinkPreview preview)
    {
        var key = Key(preview);
        return this._cache.GetValueOrDefault(key);
    }

    /// <summary>
    /// Starts loading the image of a ready preview, unless it comes from a
    /// frame, is already loaded or loading, or has already failed for this
    /// render.
    /// </summary>
    public void Load(LinkPreview preview)
    {
        if (preview.State != LinkPreview.PreviewState.Ready || preview.IsFromFrame)
        {
            return;
        }

        var key = Key(preview);
        if (this._cache.ContainsKey(key)
            || this._tasks.ContainsKey(key)
            || this._states.TryGetValue(key, out var state)
            && state == ImageState.Failed)
        {
            return;
        }

        // The state and the task are registered before Run starts, so a second Load for the same
        // key returns early.
        this.SetState(key, ImageState.Loading);
        var cancellation = new CancellationTokenSource();
        this._tasks[key] = cancellation;
        _ = this.Run(preview.Id, key, cancellation.Token);
    }

    private async Task Run(string id, string key, CancellationToken cancellation)
    {
        // Lets Load return before any fetching begins.
        await Task.Yield();
        var attempted = await this.Attempt(id, cancellation);
        if (attempted is null && !cancellation.IsCancellationRequested)
        {
            // One retry before the image is marked as failed, since a failed
            // key is not loaded again.
            attempted = await this.Attempt(id, cancellation);
        }

        // Returning here also leaves _tasks alone: Clear has already emptied it, and a new load
        // for the same key may have registered its own entry since.
        if (cancellation.IsCancellationRequested)
        {
            // Cleared from under it.
            return;
        }

        if (attempted is { } image)
        {
            this._cache[key] = image;
            this.SetState(key, ImageState.Loaded);
        }
        else
        {
            this.SetState(key, ImageState.Failed);
            App.Log.Call("link preview " + id + " could not be shown");
        }

        this._tasks.Remove(key);
    }

    /// <summary>
    /// Cancels running loads and forgets every image and state.
    /// </summary>
    public void Clear()
    {
        foreach (var cancellation in this._tasks.Values)
        {
            cancellation.Cancel();
        }

        this._tasks.Clear();
        if (this._states.Count > 0)
        {
            this._states.Clear();
            // Only notifies when there were states to drop.
            this.OnPropertyChanged(nameof(this.States));
        }

        this._cache.Clear();
    }

    /// <summary>
    /// A missing provider, or any exception, including cancellation, counts as a failed attempt and
    /// gives null.
    /// </summary>
    private async Task<IChatImage> Attempt(string previewId, CancellationToken cancellation)
    {
        var provider = this.LinkProvider;
        if (provider is null)
        {
            return null;
        }

        try
        {
            var link = await provider(previewId, cancellation);
            return ChatImageStore.Decode(await this.Fetch(link.Url, cancellation), this.Decoder);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SetState(string key, ImageState state)
    {
        // No change notification when the state is unchanged.
        if (this._states.TryGetValue(key, out var current) && current == state)
        {
            return;
        }

        this._states[key] = state;
        this.OnPropertyChanged(nameof(this.States));
    }

    private static double SecondsSince1970(DateTimeOffset date)
        => (date - DateTimeOffset.UnixEpoch).Ticks / 1e7;

    public enum ImageState
    {
        Loading,
        Loaded,
        Failed,
    }
}
