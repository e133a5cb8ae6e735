/*
 * Tests three parts of the LiveKit layer that need no room. CaptureBridge turns microphone audio
 * into whole mono 10 ms frames. AudioProcessing suppresses echo against a far-end reference.
 * VideoStats.Transport reduces protobuf RtcStats to one transport reading. The stats inputs are
 * built from LiveKit.Proto types by the Pair and Report helpers.
 */
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.LiveKit;
using Xunit;
using P = LiveKit.Proto;

namespace Taltenor.Tests.LiveKit;

public class LiveKitRulesTests
{
    [Fact]
    public void The_capture_bridge_mixes_to_mono_and_hands_on_only_whole_10_ms_frames()
    {
        // The input is 48 kHz stereo and the output 48 kHz mono, so one 10 ms output frame is 480
        // samples.
        var bridge = new CaptureBridge(48000, 2, 48000, 1);
        var frames = new List<short[]>();
        var stereo = new short[720 * 2]; // 15 ms
        for (var i = 0; i < 720; i++)
            (stereo[2 * i], stereo[2 * i + 1]) = ((short)100, (short)300);

        // 720 frames is 15 ms. One whole 480-sample frame comes out, each sample the mean of 100
        // and 300, which is 200, and 240 frames are held back.
        bridge.Push(stereo, 720, frame => frames.Add(frame.ToArray()));
        Assert.Equal(480, Assert.Single(frames).Length);
        Assert.All(frames[0], sample => Assert.Equal(200, sample));

        // 240 more frames complete the held 5 ms into a second 10 ms frame.
        bridge.Push(stereo.AsSpan(0, 240 * 2), 240, frame => frames.Add(frame.ToArray()));
        Assert.Equal(2, frames.Count);
    }

    [Fact]
    public void The_loudspeakers_echo_is_suppressed_while_louder_speech_passes()
    {
        var processing = new AudioProcessing(new AudioCaptureOptions(EchoCancellation: true, AutoGainControl: false, NoiseSuppression: false));
        short[] Tone(short amplitude) => [.. Enumerable.Range(0, 480).Select(i => (short)(amplitude * Math.Sin(i * 2 * Math.PI / 48)))];
        short[] Heard(short amplitude)
        {
            // A loud 10 000 tone is fed first as the loudspeaker signal. The near-end frame is
            // then processed in place.
            processing.ProcessReverseStream(Tone(10_000), 48000, 1);
            var frame = Tone(amplitude);
            processing.ProcessStream(frame, 48000, 1);
            return frame;
        }

        // Each checked call is preceded by an identical unchecked one, so processing has already
        // seen that input.
        Heard(2_000);
        // A near tone at a fifth of the far level counts as echo and must fall to at most 200. At
        // 9 000 it counts as speech and must pass unchanged.
        Assert.True(Heard(2_000).Max() <= 200, "the echo alone is let through");

        Heard(9_000);
        Assert.Equal(Tone(9_000), Heard(9_000));
    }

    [Fact]
    public void The_transport_reading_prefers_the_nominated_pair_and_keeps_only_video_reports()
    {
        // The nominated pair, not the other one, must supply the bitrate and round trip. The audio
        // report is dropped and the video report is kept.
        List<P.RtcStats> stats =
        [
            Pair(nominated: false, bitrate: 1_000_000, roundTrip: 0.2),
            Pair(nominated: true, bitrate: 2_000_000, roundTrip: 0.05),
            Report("audio", ssrc: 1, lost: 9, fraction: 0.5, roundTrip: 0.3),
            Report("video", ssrc: 7, lost: 3, fraction: 0.01, roundTrip: 0.06),
        ];

        var reading = VideoStats.Transport(stats)!;

        Assert.Equal((2_000_000d, 0.05), (reading.AvailableOutgoingBitrate, reading.CurrentRoundTripTimeSeconds));
        Assert.Equal(new RemoteReport(7, 3, 0.01, 0.06), Assert.Single(reading.Remote));
        // No stats at all gives no reading.
        Assert.Null(VideoStats.Transport([]));
    }

    private static P.RtcStats Pair(bool nominated, double bitrate, double roundTrip) => new()
    {
        CandidatePair = new P.RtcStats.Types.CandidatePair
        {
            CandidatePair_ = new P.CandidatePairStats { Nominated = nominated, AvailableOutgoingBitrate = bitrate, CurrentRoundTripTime = roundTrip },
        },
    };

    private static P.RtcStats Report(string kind, uint ssrc, long lost, double fraction, double roundTrip) => new()
    {
        RemoteInboundRtp = new P.RtcStats.Types.RemoteInboundRtp
        {
            Stream = new P.RtpStreamStats { Kind = kind, Ssrc = ssrc },
            Received = new P.ReceivedRtpStreamStats { PacketsLost = lost },
            RemoteInbound = new P.RemoteInboundRtpStreamStats { FractionLost = fraction, RoundTripTime = roundTrip },
        },
    };
}
