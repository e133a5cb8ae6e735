using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// The media SDK entry point over LiveKit's binding: makes rooms and local tracks, and keeps
/// what they share — the devices, the audio manager, the playout, and which of our tracks is
/// published under which SID.
/// </summary>
public sealed class LiveKitLibrary : ILiveKit
{
    private readonly Action<string> _log;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, ILocalTrack> _published = new(StringComparer.Ordinal);
    private readonly List<MicrophoneTrack> _microphones = [];
    private IAudioPlayout? _playout;

    public LiveKitLibrary(ICaptureDevices devices, Action<string>? log = null)
    {
        Devices = devices;
        // With no log given, messages are dropped.
        _log = log ?? (_ => { });
        Audio = new LiveKitAudioManager(devices);
        Audio.InputChanged += ReopenMicrophones;
        Audio.OutputChanged += SwitchPlayout;
        Audio.RecordingStopped += StopUnpublishedMicrophones;
    }

    public ICaptureDevices Devices { get; }

    public IAudioManager AudioManager => Audio;

    internal LiveKitAudioManager Audio { get; }

    /// <summary>Where received audio plays: the chosen output device, opened on first use.</summary>
    public IAudioPlayout Playout
    {
        get
        {
            using (_lock.EnterScope())
                return _playout ??= Devices.Playout(Audio.OutputDevice);
        }
    }

    /// <summary>Raised when <see cref="Playout"/> is another one.</summary>
    public event Action? PlayoutChanged;

    public void Log(string message) => _log(message);

    public ILiveKitRoom CreateRoom(RoomOptions options) => new LiveKitRoom(this, options);

    public Task<ILocalAudioTrack> CreateMicrophoneTrackAsync(AudioCaptureOptions? options = null) =>
        Task.FromResult<ILocalAudioTrack>(new MicrophoneTrack(this, options ?? new AudioCaptureOptions()));

    public Task<ILocalVideoTrack> CreateCameraTrackAsync(CameraCaptureOptions options) =>
        Task.FromResult<ILocalVideoTrack>(new CameraTrack(this, options));

    public Task<IBufferVideoTrack> CreateBufferTrackAsync(string name, TrackSource source, BufferCaptureOptions options) =>
        Task.FromResult<IBufferVideoTrack>(new BufferTrack(this, name, source, options));

    internal void MicrophoneStarted(MicrophoneTrack microphone)
    {
        using (_lock.EnterScope())
            if (!_microphones.Contains(microphone))
                _microphones.Add(microphone);
    }

    internal void MicrophoneStopped(MicrophoneTrack microphone)
    {
        using (_lock.EnterScope())
            _microphones.Remove(microphone);
    }

    internal void Published(string sid, ILocalTrack track)
    {
        using (_lock.EnterScope())
            _published[sid] = track;
    }

    internal void Unpublished(string? sid)
    {
        // A null SID has no entry to remove.
        if (sid is null)
            return;
        using (_lock.EnterScope())
            _published.Remove(sid);
    }

    /// <summary>Our handle on a native local track: the track published under <paramref name="sid"/>, or,
    /// for a SID not known yet (a track published again after a reconnect), the one made over it.</summary>
    internal ITrack? LocalTrack(global::LiveKit.Rtc.LocalTrack? track, string? sid)
    {
        if (track is null)
            return null;
        using (_lock.EnterScope())
            return (sid is null ? null : _published.GetValueOrDefault(sid))
                ?? _published.Values.FirstOrDefault(local => ReferenceEquals(NativeOf(local), track));
    }

    private static global::LiveKit.Rtc.LocalTrack? NativeOf(ILocalTrack track) => track switch
    {
        MicrophoneTrack microphone => microphone.Native,
        CameraTrack camera => camera.Native,
        BufferTrack buffer => buffer.Native,
        _ => null,
    };

    private MicrophoneTrack[] Microphones()
    {
        // A copy, so Reopen and StopCapture run without holding _lock and may change the list
        // through MicrophoneStopped.
        using (_lock.EnterScope())
            return [.. _microphones];
    }

    private void ReopenMicrophones()
    {
        foreach (var microphone in Microphones())
        {
            // One microphone failing to reopen does not stop the others from moving to the new
            // device.
            try { microphone.Reopen(); }
            catch (Exception error) { Log($"microphone did not reopen on the new device: {error.Message}"); }
        }
    }

    private void StopUnpublishedMicrophones()
    {
        foreach (var microphone in Microphones().Where(microphone => !microphone.IsPublished))
            microphone.StopCapture();
    }

    private void SwitchPlayout()
    {
        using (_lock.EnterScope())
        {
            // A playout not opened yet is left to open on the chosen device at first use.
            if (_playout is null)
                return;
            _playout = Devices.Playout(Audio.OutputDevice);
        }
        // Raised outside the lock, so handlers can read Playout.
        PlayoutChanged?.Invoke();
    }
}
