namespace Taltenor.Core.CallKitCore;

/// <summary>
/// A sound library that holds no sounds and knows no output devices.
/// </summary>
public sealed class SilentSoundLibrary : ISoundLibrary
{
    public static readonly SilentSoundLibrary Instance = new();

    public ISoundClip? Load(string resourceName) => null;

    public bool Contains(string resourceName) => false;

    /// <summary>
    /// Reports every device as missing.
    /// </summary>
    public bool OutputExists(string deviceId) => false;
}

/// <summary>
/// Remote tracks that are never cached and never fetched.
/// </summary>
public sealed class NoRemoteTracks : IRemoteTracks
{
    public static readonly NoRemoteTracks Instance = new();

    public bool IsCached(string name) => false;

    public ISoundClip? Load(string name) => null;

    /// <summary>
    /// Fetching always reports failure, so nothing ever becomes cached.
    /// </summary>
    public Task<bool> FetchAsync(string name) => Task.FromResult(false);

    /// <summary>
    /// There is nothing to remove.
    /// </summary>
    public void Prune(IReadOnlyCollection<string> names) { }
}
