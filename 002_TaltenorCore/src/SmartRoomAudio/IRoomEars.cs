using System;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>Shape of the room audio: sample rate and channel count.</summary>
public readonly record struct RoomAudioFormat(double SampleRate, int Channels);

/// <summary>What opening an input device needs; 'Raw' asks for unprocessed input.</summary>
public readonly record struct RoomAudioInputRequest(
    string? DeviceId,
    double PreferredSampleRate = 48_000,
    bool Raw = true);

/// <summary>
/// The callbacks through which the room ears report what they hear.
/// </summary>
public sealed class RoomEarsEvents(
    Action<bool, double, double> onVoiceActivity,
    Action<int> onTokenHeard,
    Action<string, double> onFingerprint,
    Action? onDeviceChange = null,
    Action? onOpened = null,
    Action<string>? onOpenFailed = null)
{
    /// <summary>Voice detection status and the current levels.</summary>
    public Action<bool, double, double> OnVoiceActivity { get; } = onVoiceActivity;
    /// <summary>A token heard in the room.</summary>
    public Action<int> OnTokenHeard { get; } = onTokenHeard;
    /// <summary>A possible hearing, with a confidence in it.</summary>
    public Action<string, double> OnFingerprint { get; } = onFingerprint;
    /// <summary>
    /// Unset callbacks become no-ops, so callers invoke them without null checks.
    /// </summary>
    public Action OnDeviceChange { get; } = onDeviceChange ?? (() => { });
    public Action OnOpened { get; } = onOpened ?? (() => { });
    /// <summary>Opening the device failed, with the reason.</summary>
    public Action<string> OnOpenFailed { get; } = onOpenFailed ?? (_ => { });
}

/// <summary>The room analyzer.</summary>
public interface IRoomEars
{
    /// <summary>
    /// True from a successful open until teardown.
    /// </summary>
    bool IsRunning { get; }
    string? LastError { get; }
    /// <summary>
    /// Running, and the ring has heard something within the recent history.
    /// </summary>
    bool CanHear { get; }
    /// <summary>
    /// While false, only voice activity is reported; tokens and fingerprints are neither sought nor
    /// sent.
    /// </summary>
    bool IsSeeking { get; set; }

    void Start(string identity, SmartRoomAudioPreferences preferences, RoomEarsEvents events);
    void Stop();
    /// <summary>
    /// The best correlation of a remote fingerprint against recent room audio; 0 when there is
    /// nothing to compare.
    /// </summary>
    double BestMatch(float[] remote);
    double CurrentLevelDbFs();

    /// <summary>
    /// Implementations without device choice inherit this default.
    /// </summary>
    void UseDevices(string? microphoneId, string? speakerId)
    {
        // Default: nothing.
    }
}
