// AudioProcessingController.swift — the supervisor's audio-processing seams:
// the co-location verdict and the LiveKit
// capture-processing delegate the conference installs.

using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The three-state verdict the continuity service hands the supervisor.
/// The supervisor needs the verdict, not
/// the mechanism behind it.
/// </summary>
public enum CoLocationVerdict
{
    /// <summary>Proved continuously alone for the configured window.</summary>
    Confirmed,

    /// <summary>Not alone continuously for the configured window.</summary>
    RuledOut,

    /// <summary>No evidence either way (a peer is in the room).</summary>
    Pending,
}

/// <summary>
/// The LiveKit audio-processing delegate the conference installs on
/// <c>RoomOptions.audioProcessingOptions.capturePostProcessingDelegate</c>.
/// The samples are valid only during the
/// call, so a real delegate must copy them.
/// </summary>
public interface IAudioCustomProcessing
{
    /// <summary>
    /// Called once when LiveKit recreates the processing pipeline, with
    /// the format the samples will actually have at this stage.
    /// </summary>
    void AudioProcessingInitialize(int sampleRateHz, int channels);

    /// <summary>
    /// Per-chunk processing, called on LiveKit's processing thread while a
    /// track is live. The samples are valid only during the call; a
    /// delegate keeping them must copy.
    /// </summary>
    void AudioProcessingProcess(AudioProcessingBuffer buffer);

    /// <summary>
    /// Release of the delegate's resources.
    /// </summary>
    void AudioProcessingRelease();
}
