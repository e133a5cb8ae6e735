using System;
using System.Threading;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The pickup microphone's switch: a gain stage ramped open while this device is the room's
/// and ramped closed when it is not.
/// </summary>
/// <remarks>
/// The target and the gain cross two threads. The controller flips the target, and the
/// capture thread's callbacks read it and write the gain. That is why the target is
/// accessed atomically.
/// </remarks>
public sealed class RoomMicGate : IAudioCustomProcessing
{
    /// <summary>
    /// The ramp each open or close spreads over, so the transition is smoothed rather than a
    /// step.
    /// </summary>
    const float RampSeconds = 0.02f;

    float _target = 1f;
    float _gain = 1f;
    /// <summary>
    /// Until AudioProcessingInitialize runs, a step of 1 moves the gain fully open or shut within
    /// one frame.
    /// </summary>
    float _step = 1f;

    /// <summary>Whether the room's microphone is currently being let through.</summary>
    public bool IsOpen => Volatile.Read(in _target) > 0f;

    /// <summary>Let the microphone through, ramping up from the current gain.</summary>
    public void Open() => Volatile.Write(ref _target, 1f);

    /// <summary>Stop the microphone, ramping down to silence from the current gain.</summary>
    public void Close() => Volatile.Write(ref _target, 0f);

    /// <summary>
    /// Open with the ramp brought straight to the open position, so the next frame carries
    /// the microphone's full level.
    /// </summary>
    public void Reset()
    {
        Volatile.Write(ref _target, 1f);
        // The gain jumps straight to full instead of easing up from a closed or closing gate.
        _gain = 1f;
    }

    /// <inheritdoc />
    public void AudioProcessingInitialize(int sampleRateHz, int channels) =>
        _step = 1f / SwiftMath.Max(RampSeconds * Math.Max(sampleRateHz, 1), 1f);

    /// <inheritdoc />
    public void AudioProcessingProcess(AudioProcessingBuffer buffer)
    {
        if (buffer.Channels <= 0) return;
        Apply(buffer);
    }

    /// <summary>
    /// Scale the block toward the target, frame by frame — the whole of what
    /// <see cref="AudioProcessingProcess"/> does, callable directly.
    /// </summary>
    public void Apply(AudioProcessingBuffer buffer)
    {
        var target = Volatile.Read(in _target);
        // Every other state scales the block, including a gate already settled at zero.
        if (_gain == target && target == 1f) return;       // the steady open microphone pays nothing
        if (buffer.Frames <= 0 || buffer.Channels <= 0) return;
        var step = _step;
        var gain = _gain;

        for (var c = 0; c < buffer.Channels; c++)
        {
            var channel = buffer.Channel(c);
            // Every channel ramps from the same starting gain, so the channels stay in step, and
            // the last channel's end gain is stored. At 48 kHz the step is 1/960, so a full open
            // or close spans 960 frames, which is 20 ms.
            var channelGain = _gain;
            for (var f = 0; f < buffer.Frames; f++)
            {
                if (channelGain < target) channelGain = SwiftMath.Min(channelGain + step, target);
                else if (channelGain > target) channelGain = SwiftMath.Max(channelGain - step, target);
                channel[f] *= channelGain;
            }
            gain = channelGain;
        }
        _gain = gain;
    }

    /// <inheritdoc />
    public void AudioProcessingRelease() => Reset();
}
