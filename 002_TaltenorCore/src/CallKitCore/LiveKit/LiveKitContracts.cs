/*
 * Declares the media-layer contracts the call code works against: enums for connection,
 * participant, track and video settings, and interfaces for rooms, participants, tracks,
 * publications, capture, playout and rendering. ILiveKit is the entry point. It creates an
 * ILiveKitRoom, exposes the IAudioManager and builds local tracks, which ILocalParticipant then
 * publishes and unpublishes. Samples and frames move through callbacks handed to Start on capture
 * sources and through renderers added to tracks. ILiveKitRoom gives default bodies for Name,
 * ResetVerification and ReconnectAsync, so an implementation without reconnection reports null,
 * does nothing and returns false.
 */
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>Receives rendered playout samples.</summary>
public delegate void AudioRenderedHandler(ReadOnlySpan<short> interleaved, int sampleRate, int channels);

/// <summary>
/// Declared as Unknown, Poor, Good, Excellent, Lost, unlike CallConnectionQuality's Unknown,
/// Excellent, Good, Poor, Lost. The names match but the integers do not: Poor here is 1 where 1 is
/// Excellent there, so converting between them by cast swaps qualities.
/// </summary>
public enum ConnectionQuality
{
    Unknown,
    Poor,
    Good,
    Excellent,
    Lost,
}

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Reconnecting,
    Connected,
    Disconnecting,
}

public enum DegradationPreference
{
    Auto,
    Balanced,
    MaintainFramerate,
    MaintainResolution,
}

public enum ParticipantState
{
    Joining,
    Joined,
    Active,
    Disconnected,
}

public enum TrackSource
{
    Unknown,
    Camera,
    Microphone,
    ScreenShareVideo,
    ScreenShareAudio,
}

public enum VideoCodec
{
    VP8,
    H264,
    VP9,
    AV1,
    H265,
}

public enum VideoFrameFormat
{
    I420,
    NV12,
    BGRA,
    RGBA,
}

public enum VideoLayoutMode
{
    Fit,
    Fill,
}

/// <summary>A microphone capture source.</summary>
public interface IAudioCaptureSource
{
    /// <summary>
    /// Together with samplesPerChannel from the sink, these give a chunk's length: 480 samples per
    /// channel at 48 000 Hz is 10 ms, and interleaving makes that span 960 shorts for 2 channels.
    /// </summary>
    int SampleRate { get; }

    int Channels { get; }

    void Start(AudioCaptureSink sink);

    void Stop();
}

/// <summary>The audio device selection and capture processing.</summary>
public interface IAudioManager
{
    AudioDevice InputDevice { get; set; }

    AudioDevice OutputDevice { get; set; }

    AudioDevice DefaultInputDevice { get; }

    AudioDevice DefaultOutputDevice { get; }

    IReadOnlyList<AudioDevice> InputDevices { get; }

    IReadOnlyList<AudioDevice> OutputDevices { get; }

    /// <summary>
    /// The IAudioCustomProcessing stage for captured audio, or null when none is installed.
    /// </summary>
    IAudioCustomProcessing? CapturePostProcessingDelegate { get; set; }

    void StopLocalRecording();
}

/// <summary>Plays received audio on an output device.</summary>
public interface IAudioPlayout
{
    /// <summary>
    /// Each call names the remote track its samples belong to, and Ended takes the same sid for
    /// that track.
    /// </summary>
    void Play(string trackSid, ReadOnlySpan<short> interleaved, int sampleRate, int channels);

    void Ended(string trackSid);

    event AudioRenderedHandler Rendered;
}

public interface IAudioRenderer
{
    void Render(AudioRenderBuffer buffer);
}

/// <summary>A track that carries audio.</summary>
public interface IAudioTrack : ITrack
{
}

/// <summary>Loads branding images by key.</summary>
public interface IBrandingImages
{
    Task<object?> ImageAsync(string key);
}

/// <summary>A local video track fed with frames by the app.</summary>
public interface IBufferVideoTrack : ILocalVideoTrack, ILocalTrack, ITrack, IVideoTrack, IShareVideoTrack
{
    void Capture(VideoFrame frame);
}

/// <summary>The camera effects applied to camera tracks.</summary>
public interface ICameraEffects
{
    void Update(CameraEffectsPreferences effects);

    void SetBackgroundImage(object? image);

    /// <summary>
    /// Hands out an IVideoProcessor for a new camera track, the type that SetCameraAsync accepts
    /// and ILocalVideoTrack.Processor holds.
    /// </summary>
    IVideoProcessor ProcessorForNewTrack();
}

public interface ICameraFrameCapture
{
    Task<CameraSnapshot> FirstFrameAsync(ILocalVideoTrack track, bool mirrored, TimeSpan timeout);
}

/// <summary>The platform's capture and playout devices.</summary>
public interface ICaptureDevices
{
    IReadOnlyList<AudioDevice> InputDevices();

    IReadOnlyList<AudioDevice> OutputDevices();

    IAudioCaptureSource OpenMicrophone(AudioDevice device);

    IVideoCaptureSource OpenCamera(CameraCaptureOptions options);

    IAudioPlayout Playout(AudioDevice device);
}

/// <summary>The media SDK entry point.</summary>
public interface ILiveKit
{
    ILiveKitRoom CreateRoom(RoomOptions options);

    IAudioManager AudioManager { get; }

    Task<ILocalAudioTrack> CreateMicrophoneTrackAsync(AudioCaptureOptions? options = null);

    Task<ILocalVideoTrack> CreateCameraTrackAsync(CameraCaptureOptions options);

    Task<IBufferVideoTrack> CreateBufferTrackAsync(string name, TrackSource source, BufferCaptureOptions options);
}

public interface ILiveKitRoom
{
    string Sid { get; }

    string Metadata { get; }

    ConnectionState ConnectionState { get; }

    ILocalParticipant LocalParticipant { get; }

    IReadOnlyList<IRemoteParticipant> RemoteParticipants { get; }

    IReadOnlyList<IParticipant> ActiveSpeakers { get; }

    Task ConnectAsync(string url, string token);

    Task DisconnectAsync();

    void Add(IRoomDelegate roomDelegate);

    void Remove(IRoomDelegate roomDelegate);

    /// <summary>The LiveKit room's name; null before the room is known.</summary>
    string? Name => null;

    /// <summary>Forgets what was checked about the connection, before a reconnect checks it afresh.</summary>
    void ResetVerification() { }

    /// <summary>
    /// Connects to the same room again and publishes the given inputs; false when it could not,
    /// which leaves the rejoin to a fresh token. A room that keeps no connection says false.
    /// </summary>
    Task<bool> ReconnectAsync(bool microphone, bool camera) => Task.FromResult(false);
}

public interface ILocalParticipant : IParticipant
{
    Task PublishAsync(byte[] data, DataPublishOptions? options = null);

    Task<ILocalTrackPublication> SetMicrophoneAsync(bool enabled);

    /// <summary>
    /// Both the capture options and the processor are optional, and a processor from
    /// ICameraEffects.ProcessorForNewTrack fits the processor parameter.
    /// </summary>
    Task<ILocalTrackPublication> SetCameraAsync(bool enabled, CameraCaptureOptions? captureOptions = null, IVideoProcessor? processor = null);

    /// <summary>
    /// The overload is picked by track type: audio takes AudioPublishOptions and video takes
    /// VideoPublishOptions. Each returns the ILocalTrackPublication that UnpublishAsync later
    /// takes.
    /// </summary>
    Task<ILocalTrackPublication> PublishAsync(ILocalAudioTrack track, AudioPublishOptions? options = null);

    Task<ILocalTrackPublication> PublishAsync(ILocalVideoTrack track, VideoPublishOptions? options = null);

    Task UnpublishAsync(ILocalTrackPublication publication);
}

/// <summary>A local microphone track.</summary>
public interface ILocalAudioTrack : ILocalTrack, IAudioTrack
{
}

public interface ILocalTrack : ITrack
{
    Task StartAsync();

    Task StopAsync();
}

/// <summary>A publication of one of our own tracks.</summary>
public interface ILocalTrackPublication : ITrackPublication
{
}

public interface ILocalVideoTrack : ILocalTrack, ITrack, IVideoTrack, IShareVideoTrack
{
    IVideoProcessor? Processor { get; set; }
}

public interface IParticipant
{
    string Identity { get; }

    string Name { get; }

    string Metadata { get; }

    IReadOnlyDictionary<string, string> Attributes { get; }

    bool IsSpeaking { get; }

    /// <summary>
    /// This is this file's ConnectionQuality, not CallConnectionQuality, whose integer order
    /// differs.
    /// </summary>
    ConnectionQuality ConnectionQuality { get; }

    DateTimeOffset? JoinedAt { get; }

    IReadOnlyList<ITrackPublication> AudioTracks { get; }

    IReadOnlyList<ITrackPublication> VideoTracks { get; }

    bool IsLocal { get; }
}

public interface IRemoteAudioTrack : IAudioTrack, ITrack
{
    double Volume { get; set; }

    void Add(IAudioRenderer renderer);

    void Remove(IAudioRenderer renderer);
}

public interface IRemoteParticipant : IParticipant
{
    /// <summary>
    /// Hides IParticipant.AudioTracks with remote publications that expose IsSubscribed and
    /// SetSubscribedAsync. A caller holding only an IParticipant reference gets the base list
    /// instead, and VideoTracks is not redeclared, so it stays ITrackPublication.
    /// </summary>
    new IReadOnlyList<IRemoteTrackPublication> AudioTracks { get; }
}

public interface IRemoteTrackPublication : ITrackPublication
{
    bool IsSubscribed { get; }

    Task SetSubscribedAsync(bool subscribed);
}

public interface ITrack
{
    string Sid { get; }

    TrackSource Source { get; }
}

public interface ITrackPublication
{
    string Sid { get; }

    string Name { get; }

    TrackSource Source { get; }

    bool IsMuted { get; }

    /// <summary>
    /// Nullable, because a publication can exist without a track object, so check before use.
    /// </summary>
    ITrack? Track { get; }
}

public interface IVideoCaptureSource
{
    /// <summary>
    /// Frames arrive through the given callback between Start and Stop.
    /// </summary>
    void Start(Action<VideoFrame> sink);

    void Stop();
}

public interface IVideoProcessor
{
    VideoFrame Process(VideoFrame frame);
}

public interface IVideoRenderer
{
    bool IsAdaptiveStreamEnabled { get; }

    VideoDimensions AdaptiveStreamSize { get; }

    void Render(VideoFrame frame);
}

public interface IVideoTrack : ITrack, IShareVideoTrack
{
    /// <summary>
    /// Both ITrack and IShareVideoTrack declare Sid. Redeclaring it here gives IVideoTrack a single
    /// Sid, so reading it through an IVideoTrack reference is not ambiguous.
    /// </summary>
    new string Sid { get; }

    VideoDimensions? Dimensions { get; }

    void Add(IVideoRenderer renderer);

    void Remove(IVideoRenderer renderer);
}
