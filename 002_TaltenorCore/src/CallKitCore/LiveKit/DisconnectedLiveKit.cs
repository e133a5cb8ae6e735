using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.CallKitCore.LiveKit;

// Implements ILiveKit for a session with nothing behind it, such as the time before a
// join or a test that never allocates a room.
//
// Every connect is refused explicitly rather than turned into a no-op. A client that
// believes it has joined would keep retrying a connection that cannot succeed.
public sealed class DisconnectedLiveKit : ILiveKit
{
    public IAudioManager AudioManager { get; } = new Audio();

    /// <summary>
    /// A room is handed out so callers can attach delegates and read its state. The refusal comes
    /// only at ConnectAsync, and the options are ignored.
    /// </summary>
    public ILiveKitRoom CreateRoom(RoomOptions options) => new Room();

    public Task<ILocalAudioTrack> CreateMicrophoneTrackAsync(AudioCaptureOptions? options = null)
        => Task.FromException<ILocalAudioTrack>(NotConnected());

    public Task<ILocalVideoTrack> CreateCameraTrackAsync(CameraCaptureOptions? options)
        => Task.FromException<ILocalVideoTrack>(NotConnected());

    public Task<IBufferVideoTrack> CreateBufferTrackAsync(string name, TrackSource source, BufferCaptureOptions options)
        => Task.FromException<IBufferVideoTrack>(NotConnected());

    /// <summary>
    /// A fresh exception for every call, so each faulted task carries its own.
    /// </summary>
    private static InvalidOperationException NotConnected()
        => new("No LiveKit binding behind this session.");

    // Nothing is joined and nothing can join. The room is always Disconnected, with no
    // sid, no metadata, no participants and no speakers.
    private sealed class Room : ILiveKitRoom
    {
        // Identity and metadata are absent: nothing joined, so there is no room.
        public string? Sid => null;
        public string? Metadata => null;
        public ConnectionState ConnectionState => ConnectionState.Disconnected;
        public ILocalParticipant LocalParticipant { get; } = new Local();
        public IReadOnlyList<IRemoteParticipant> RemoteParticipants => Array.Empty<IRemoteParticipant>();
        public IReadOnlyList<IParticipant> ActiveSpeakers => Array.Empty<IParticipant>();
        public Task ConnectAsync(string url, string token) => Task.FromException(NotConnected());
        /// <summary>
        /// Leaving succeeds because the room is already disconnected, so teardown never faults
        /// here.
        /// </summary>
        public Task DisconnectAsync() => Task.CompletedTask;
        /// <summary>
        /// Delegates are not kept, because no event is ever raised. Removing one that was never
        /// added is therefore harmless.
        /// </summary>
        public void Add(IRoomDelegate roomDelegate) { }
        public void Remove(IRoomDelegate roomDelegate) { }
    }

    // The local participant of a room with nothing behind it. It has no identity and
    // nothing published, and every publish is refused the same way ConnectAsync is.
    private sealed class Local : ILocalParticipant
    {
        public string? Identity => null;
        public string? Name => null;
        public string? Metadata => null;
        public IReadOnlyDictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
        public bool IsSpeaking => false;
        public ConnectionQuality ConnectionQuality => ConnectionQuality.Unknown;
        public DateTimeOffset? JoinedAt => null;
        public IReadOnlyList<ITrackPublication> AudioTracks => Array.Empty<ITrackPublication>();
        public IReadOnlyList<ITrackPublication> VideoTracks => Array.Empty<ITrackPublication>();
        public bool IsLocal => true;
        public Task PublishAsync(byte[] data, DataPublishOptions? options = null) => Task.FromException(NotConnected());
        public Task<ILocalTrackPublication> SetMicrophoneAsync(bool enabled) => Task.FromException<ILocalTrackPublication>(NotConnected());
        public Task<ILocalTrackPublication> SetCameraAsync(bool enabled, CameraCaptureOptions? captureOptions = null, IVideoProcessor? processor = null) => Task.FromException<ILocalTrackPublication>(NotConnected());
        public Task<ILocalTrackPublication> PublishAsync(ILocalAudioTrack track, AudioPublishOptions? options = null) => Task.FromException<ILocalTrackPublication>(NotConnected());
        public Task<ILocalTrackPublication> PublishAsync(ILocalVideoTrack track, VideoPublishOptions? options = null) => Task.FromException<ILocalTrackPublication>(NotConnected());
        /// <summary>
        /// Nothing is ever published, so unpublishing has nothing to undo and completes.
        /// </summary>
        public Task UnpublishAsync(ILocalTrackPublication publication) => Task.CompletedTask;
    }

    // The audio devices shown before any room exists: only the system default, and it
    // is selected for both input and output.
    private sealed class Audio : IAudioManager
    {
        /// <summary>
        /// One static instance serves every list and selection, so the listed device and the
        /// selected one are the same object.
        /// </summary>
        private static readonly AudioDevice SystemDefault = new("default", "Default", true);

        public IReadOnlyList<AudioDevice> InputDevices => [SystemDefault];
        /// <summary>
        /// The setter keeps any device it is given, even one not in InputDevices. The same holds
        /// for OutputDevice.
        /// </summary>
        public AudioDevice InputDevice { get; set; } = SystemDefault;
        public AudioDevice DefaultInputDevice => SystemDefault;
        public IReadOnlyList<AudioDevice> OutputDevices => [SystemDefault];
        public AudioDevice OutputDevice { get; set; } = SystemDefault;
        public AudioDevice DefaultOutputDevice => SystemDefault;

        // Stored rather than dropped, so a caller reads back what it set.
        public IAudioCustomProcessing? CapturePostProcessingDelegate { get; set; }

        /// <summary>
        /// Nothing records here, so stopping has no effect.
        /// </summary>
        public void StopLocalRecording() { }
    }
}
