using System;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Devices;

/// <summary>
/// The devices the user picked, with the mirror, auto picture-in-picture and
/// push-to-talk preferences. Every change is persisted. `null` is system default.
/// </summary>
public sealed class DeviceSettings : ObservableObject
{
    const string Key = "deviceSettings";

    readonly TaltenorDefaults _defaults;

    public DeviceSettings(TaltenorDefaults? defaults = null)
    {
        // Without an injected store, settings read and write the shared one.
        _defaults = defaults ?? SharedDefaults.Store;
        // When Get returns null, every field below takes its default from Stored.Default.
        var stored = _defaults.Get<Stored>(Key, WireJson.Plain) ?? Stored.Default;
        // Backing fields are assigned directly so loading neither raises change notifications nor
        // writes the record back.
        _microphoneId = stored.MicId;
        _speakerId = stored.SpeakerId;
        _cameraId = stored.CamId;
        // Each boolean falls back on its own, so a record holding only micId still gets mirror on.
        // Default sets all three, so .Value cannot throw.
        _isMirrored = stored.Mirror ?? Stored.Default.Mirror!.Value;
        _isAutoPipEnabled = stored.AutoPipEnabled ?? Stored.Default.AutoPipEnabled!.Value;
        _isPushToTalkEnabled = stored.PushToTalk ?? Stored.Default.PushToTalk!.Value;
    }

    string? _microphoneId;

    /// <summary>The microphone the user asked for.</summary>
    public string? MicrophoneId { get => _microphoneId; set => Persisting(SetProperty(ref _microphoneId, value)); }

    string? _speakerId;

    public string? SpeakerId { get => _speakerId; set => Persisting(SetProperty(ref _speakerId, value)); }

    string? _cameraId;

    public string? CameraId { get => _cameraId; set => Persisting(SetProperty(ref _cameraId, value)); }

    bool _isMirrored;

    public bool IsMirrored { get => _isMirrored; set => Persisting(SetProperty(ref _isMirrored, value)); }

    bool _isAutoPipEnabled;

    /// <summary>Whether the window collapses to picture-in-picture automatically.</summary>
    public bool IsAutoPipEnabled { get => _isAutoPipEnabled; set => Persisting(SetProperty(ref _isAutoPipEnabled, value)); }

    bool _isPushToTalkEnabled;

    public bool IsPushToTalkEnabled { get => _isPushToTalkEnabled; set => Persisting(SetProperty(ref _isPushToTalkEnabled, value)); }

    /// <summary>Invoked by <see cref="ClearSelection"/> with the id that was dropped.</summary>
    public Action<string>? OnSelectionLost { get; set; }

    /// <summary>The chosen id for <paramref name="kind"/>; `null` is system default.</summary>
    public string? Selection(DeviceKind kind) => kind switch
    {
        DeviceKind.Microphone => MicrophoneId,
        DeviceKind.Speaker => SpeakerId,
        DeviceKind.Camera => CameraId,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Drop a selection that no longer resolves, and report the id it held.</summary>
    public void ClearSelection(DeviceKind kind, string was)
    {
        // An unrecognised kind clears nothing here, unlike Selection, which throws.
        // OnSelectionLost still fires for it.
        switch (kind)
        {
            // Going through the property persists the cleared selection before the callback runs.
            case DeviceKind.Microphone: MicrophoneId = null; break;
            case DeviceKind.Speaker: SpeakerId = null; break;
            case DeviceKind.Camera: CameraId = null; break;
        }
        // Handlers see the selection already null, meaning system default.
        OnSelectionLost?.Invoke(was);
    }

    /// <summary>
    /// Persists on every set, whether or not SetProperty reported a change.
    /// </summary>
    void Persisting(bool _) => Persist();

    /// <summary>
    /// Always writes all six fields together, taken from the backing fields.
    /// </summary>
    void Persist() => _defaults.Set(Key, new Stored(_isMirrored, _isAutoPipEnabled, _isPushToTalkEnabled,
        _microphoneId, _speakerId, _cameraId), WireJson.Plain);

    /// <summary>
    /// The persisted form, key by key; a missing preference falls back to <see cref="Default"/>.
    /// </summary>
    sealed record Stored(
        [property: JsonPropertyName("mirror"), JsonPropertyOrder(3)]
        bool? Mirror = null,
        [property: JsonPropertyName("autoPipEnabled"), JsonPropertyOrder(4)]
        bool? AutoPipEnabled = null,
        [property: JsonPropertyName("pushToTalk"), JsonPropertyOrder(5)]
        bool? PushToTalk = null,
        [property: JsonPropertyName("micId"), JsonPropertyOrder(0)]
        string? MicId = null,
        [property: JsonPropertyName("speakerId"), JsonPropertyOrder(1)]
        string? SpeakerId = null,
        [property: JsonPropertyName("camId"), JsonPropertyOrder(2)]
        string? CamId = null)
    {
        // Mirror on, collapse on, push-to-talk off.
        public static readonly Stored Default = new(Mirror: true, AutoPipEnabled: true, PushToTalk: false);
    }
}
