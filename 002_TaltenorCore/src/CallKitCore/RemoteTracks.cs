using Taltenor.Core.App;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The local cache of received sound clips, keyed by <c>soundId</c>.
/// The container supplies it, serving cache hits
/// synchronously and fetching misses asynchronously.
/// </summary>
public interface IRemoteTracks
{
    /// <summary>Whether a resource is cached. Synchronous because the
    /// conference asks on the playback-request hot path.</summary>
    bool IsCached(string name);

    /// <summary>The cached clip. Serves a bare clip through the library and a
    /// pack member through the pack it was cut from.</summary>
    ISoundClip? Load(string name);

    /// <summary>Fetch a resource into the cache, resuming a half-written
    /// download instead of starting over.</summary>
    Task<bool> FetchAsync(string name);

    /// <summary>Delete cached resources and pack members the live catalog no
    /// longer names. Also run once at launch for the offline case.</summary>
    void Prune(IReadOnlyCollection<string> names);
}

/// <summary>
/// The download marking of saved meeting files.
/// </summary>
public interface IDownloadMark
{
    /// <summary>Marks a saved file as downloaded, recording its source when
    /// known.</summary>
    void Mark(string path, Uri? source = default);
}
