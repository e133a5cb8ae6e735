namespace Taltenor.Core.SmartRoomAudio;

/// <summary>Receives one block of captured room audio, interleaved, in the format it was captured in.</summary>
public delegate void RoomAudioTap(ReadOnlySpan<float> interleaved, RoomAudioFormat format);

/// <summary>The microphone the room's ears listen through.</summary>
public interface IRoomAudioInput
{
    /// <summary>The stream ended or the followed device changed: the listener starts over.</summary>
    event Action? ConfigurationChanged;

    /// <summary>
    /// Whether the stream is currently delivering.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>The format the device would deliver; a zero rate when it can't be opened.</summary>
    RoomAudioFormat Format(RoomAudioInputRequest request);

    /// <summary>
    /// The tap receives every captured block until Stop.
    /// </summary>
    void Start(RoomAudioInputRequest request, RoomAudioTap tap);

    void Stop();
}

/// <summary>The speaker the room's ultrasonic tokens are played through.</summary>
public interface IRoomTokenOutput
{
    /// <summary>
    /// Raised when the output device or its format changes.
    /// </summary>
    event Action? ConfigurationChanged;

    /// <summary>
    /// The rate the device actually opened at, which can differ from the rate asked for.
    /// </summary>
    double SampleRate { get; }

    bool IsPlaying { get; }

    /// <summary>Opens the device (null: the default); false when it can't be opened.</summary>
    bool Attach(double sampleRate, string? deviceId);

    /// <summary>
    /// Starts playing whatever has been scheduled.
    /// </summary>
    void Play();

    /// <summary>Queues mono samples at <see cref="SampleRate"/>.</summary>
    void Schedule(float[] mono);

    /// <summary>
    /// Releases the device opened by Attach.
    /// </summary>
    void Detach();
}

/// <summary>What the call shows about others in the same room.</summary>
public enum SameRoomWarning
{
    AudioElsewhere,
    UseHeadphones,
    PeerOnSpeakers,
    AssumedRoom,
}

/// <summary>How much echo risk the co-located participants carry.</summary>
public enum RoomAudioMode
{
    Idle,
    HighRisk,
    CrosstalkOnly,
}
