namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The app's bundled sound clips: sources resolve or
/// fail, and each clip plays on a chosen output device.
/// </summary>
public interface ISoundLibrary
{
    /// <summary>The clip for a catalog resource name.</summary>
    ISoundClip Load(string resourceName);

    /// <summary>
    /// Whether a catalog source resolves — the share window checks this
    /// before asking the server, so a build without the bundled clips never
    /// offers to share a sound it cannot play.
    /// </summary>
    bool Contains(string resourceName);

    /// <summary>Whether a device with this id is still a destination — a
    /// Bluetooth output that disconnected is the motivating case.</summary>
    bool OutputExists(string deviceId);
}

/// <summary>
/// One playable sound clip.
/// </summary>
public interface ISoundClip
{
    /// <summary>The playback level.</summary>
    double Volume { get; set; }

    /// <summary>Whether the clip restarts when it ends.</summary>
    bool Loops { get; set; }

    /// <summary>True while the clip plays.</summary>
    bool IsPlaying { get; }

    /// <summary>The playback position.</summary>
    TimeSpan CurrentTime { get; set; }

    /// <summary>The output device the clip plays on.</summary>
    string? OutputDeviceId { get; set; }

    /// <summary>
    /// Play, Pause and Resume return a bool result. Stop returns nothing, so a caller learns
    /// nothing from a stop.
    /// </summary>
    bool Play();

    bool Pause();

    bool Resume();

    void Stop();

    /// <summary>Raised when playback reaches the end.</summary>
    event Action Finished;
}
