namespace Taltenor.Media.Audio;

using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.CallKitCore;

/// <summary>
/// The Sounds and the Phrases folders, shipped next to the executable; where a name is in both,
/// the earlier folder's clip wins a lookup by name.
/// </summary>
public sealed class WindowsSoundLibrary : ISoundLibrary {

    /// <summary>
    /// Where the clips report where their output went and why a playback failed.
    /// </summary>
    public static System.Action<System.String>? Log {
        get;
        set;
    }

    private readonly IReadOnlyList<System.String> _folders;

    public WindowsSoundLibrary(IReadOnlyList<System.String>? folders = null) {
        // A null list takes the default folders; an empty list finds nothing.
        _folders = folders ?? DefaultFolders;
    }

    /// <summary>
    /// Built anew on each read, under the executable's base directory.
    /// </summary>
    public static IReadOnlyList<System.String> DefaultFolders => [
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", "Sounds"),
        System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", "Phrases")
    ];

    public System.String? PathOf(System.String resourceName) {
        // A name with a separator or an invalid character is nothing.
        if (resourceName.Length == 0 || resourceName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return null;

        // Only .mp3 files are found, and the disk is checked on every lookup, so a file added
        // later is picked up.
        return _folders
            .Select(folder => System.IO.Path.Combine(folder, resourceName + ".mp3"))
            .FirstOrDefault(System.IO.File.Exists);
    }

    public ISoundClip? Load(System.String resourceName) {
        var path = PathOf(resourceName);

        // A missing clip gives null rather than an exception.
        return path is null ? null : new WindowsSoundClip(path);
    }

    public System.Boolean Contains(System.String resourceName) => PathOf(resourceName) is not null;

    public System.Boolean OutputExists(System.String deviceId) {
        if (System.String.IsNullOrEmpty(deviceId)) return false;

        try {
            return AudioEndpoints.Shared.Outputs().Any(endpoint => endpoint.Id == deviceId);
        } catch (System.Exception) {
            return false;
        }
    }

}
