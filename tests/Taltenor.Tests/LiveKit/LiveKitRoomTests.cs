/*
 * Drives LiveKitRoom instances made by LiveKitLibrary against a LiveKit endpoint on the loopback
 * interface. Each test joins rooms using tokens from LiveKitServer for a fresh room name carrying
 * a Guid, so one test's participants do not turn up in another test's room. Room events are
 * captured by Recorder, an IRoomDelegate that appends each callback's payload to a list, and are
 * also read from the rooms' own properties. Every cross-room check is awaited as an
 * EventuallyAsync predicate before it is asserted. Audio runs through Devices, which serves as
 * both microphone and speaker for one library, while NoDevices throws on any device open.
 */
using System.Text;
using LiveKit.Server;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.LiveKit;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.LiveKit;

/// <summary>Rooms made by <see cref="LiveKitLibrary"/>, meeting in the in-process LiveKit stand-in.</summary>
public class LiveKitRoomTests
{
    private const string Url = "ws://127.0.0.1:7880";

    [Fact]
    public async Task Two_rooms_see_each_other_join_exchange_data_and_hear_of_metadata()
    {
        // The Guid suffix gives each run a room that no other test joins.
        var room = "standup-" + Guid.NewGuid();
        // Both rooms share one library, and this test publishes no media, so NoDevices is enough.
        var library = new LiveKitLibrary(new NoDevices());
        var alice = (LiveKitRoom)library.CreateRoom(Options());
        var bob = (LiveKitRoom)library.CreateRoom(Options());
        var aliceSees = new Recorder();
        // The recorder is added before either room connects, so the second room's join arrives
        // with the recorder already in place.
        alice.Add(aliceSees);

        await alice.ConnectAsync(Url, LiveKitServer.MintToken(room, "alice", "Alice"));
        await bob.ConnectAsync(Url, LiveKitServer.MintToken(room, "bob", "Bob"));

        // The second room's join has to reach the first room's delegate before its participant
        // list is checked.
        await EventuallyAsync(() => aliceSees.Connected.Contains("bob"));
        Assert.Equal(ConnectionState.Connected, alice.ConnectionState);
        // The display name comes from the name passed when the token was minted, not from the
        // identity.
        Assert.Equal("Bob", alice.RemoteParticipants.Single().Name);
        // Both rooms joined the same room name, so they report the same room Sid.
        Assert.Equal(alice.Sid, bob.Sid);

        // The payload is UTF-8 JSON text, and Recorder decodes it back to a string, so the tuple
        // check below compares sender identity, topic and text together.
        await bob.LocalParticipant.PublishAsync(Encoding.UTF8.GetBytes("{\"type\":\"chat\"}"),
            new DataPublishOptions(Topic: "chat", Reliable: true));
        await EventuallyAsync(() => aliceSees.Data.Count == 1);
        Assert.Equal(("bob", "chat", "{\"type\":\"chat\"}"), aliceSees.Data[0]);

        // Room metadata and a participant attribute are changed on the server side, outside both
        // clients, and both rooms have to learn of the changes.
        LiveKitServer.SetRoomMetadata(room, "{\"locked\":true}");
        LiveKitServer.SetParticipantAttributes(room, "bob", new Dictionary<string, string> { ["mutedForAll"] = "1" });
        // The condition waits for both updates, whichever arrives first.
        await EventuallyAsync(() => aliceSees.Metadata.Count == 1 && aliceSees.AttributesOf.Contains("bob"));
        Assert.Equal("{\"locked\":true}", aliceSees.Metadata[0]);
        // The new metadata and attribute are visible from the other room's remote view and from
        // the participant's own LocalParticipant.
        Assert.Equal("{\"locked\":true}", bob.Metadata);
        Assert.Equal("1", alice.RemoteParticipants.Single().Attributes["mutedForAll"]);
        Assert.Equal("1", bob.LocalParticipant.Attributes["mutedForAll"]);

        // When a room leaves, the remaining room gets a disconnect callback and drops that
        // participant from RemoteParticipants.
        await bob.DisconnectAsync();
        await EventuallyAsync(() => aliceSees.Disconnected.Contains("bob"));
        Assert.Empty(alice.RemoteParticipants);
    }

    [Fact]
    public async Task Speech_captured_by_one_rooms_microphone_plays_in_the_other_until_muted()
    {
        var room = "call-" + Guid.NewGuid();
        // Each room gets its own Devices, so what one room captures can be told apart from what
        // the other plays.
        var speakerDevices = new Devices();
        var listenerDevices = new Devices();
        var speaker = (LiveKitRoom)new LiveKitLibrary(speakerDevices).CreateRoom(Options());
        var listener = (LiveKitRoom)new LiveKitLibrary(listenerDevices).CreateRoom(Options());
        await listener.ConnectAsync(Url, LiveKitServer.MintToken(room, "listener"));
        await speaker.ConnectAsync(Url, LiveKitServer.MintToken(room, "speaker"));

        // Turning the microphone on must end with Devices.Start receiving a sink; until that
        // happens Sink is null, and the pushes below do nothing because of ?.Invoke.
        await speaker.LocalParticipant.SetMicrophoneAsync(true);
        // 480 samples at 48000 Hz make one 10 ms frame. With 48 samples per period the sine is 1
        // kHz, and it peaks at 8000.
        var tone = Enumerable.Range(0, 480).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI / 48))).ToArray();
        // The same frame is pushed again on every check, so capture keeps flowing until a played
        // chunk arrives that is not silent.
        await EventuallyAsync(() =>
        {
            speakerDevices.Sink?.Invoke(tone, tone.Length);
            return listenerDevices.Played.Any(played => played.Loudest > 0);
        });
        // Playout is keyed by track Sid, and that Sid must match the speaker's only published
        // audio track.
        var (sid, rate, _) = listenerDevices.Played.First(played => played.Loudest > 0);
        Assert.Equal(48000, rate);
        Assert.Equal(speaker.LocalParticipant.AudioTracks.Single().Sid, sid);
        // Being heard is not enough: the listener must also list the speaker among its active
        // speakers.
        await EventuallyAsync(() => listener.ActiveSpeakers.Any(participant => participant.Identity == "speaker"));

        // Muting must reach the listener as a mute of the same remote track, not its removal,
        // because exactly one audio track is still expected.
        await speaker.LocalParticipant.SetMicrophoneAsync(false);
        await EventuallyAsync(() => listener.RemoteParticipants.Single().AudioTracks.Single().IsMuted);
    }

    [Fact]
    public async Task Data_with_destinations_reaches_only_those_named()
    {
        var room = "huddle-" + Guid.NewGuid();
        var library = new LiveKitLibrary(new NoDevices());
        var alice = (LiveKitRoom)library.CreateRoom(Options());
        var bob = (LiveKitRoom)library.CreateRoom(Options());
        var carol = (LiveKitRoom)library.CreateRoom(Options());
        var bobSees = new Recorder();
        var carolSees = new Recorder();
        bob.Add(bobSees);
        carol.Add(carolSees);
        await alice.ConnectAsync(Url, LiveKitServer.MintToken(room, "alice"));
        await bob.ConnectAsync(Url, LiveKitServer.MintToken(room, "bob"));
        await carol.ConnectAsync(Url, LiveKitServer.MintToken(room, "carol"));

        // The first argument lists destination identities. The first packet names only the third
        // room, and the second packet has an empty list, which reaches everyone.
        await alice.LocalParticipant.PublishAsync([1], new DataPublishOptions(["carol"], "screenshot", true));
        await alice.LocalParticipant.PublishAsync([2], new DataPublishOptions([], "drawing", true));

        // The sending room has no recorder. The second room should get only the broadcast and the
        // third should get both, so the counts are awaited before the order is checked.
        await EventuallyAsync(() => bobSees.Data.Count == 1 && carolSees.Data.Count == 2);
        Assert.Equal("drawing", bobSees.Data[0].Topic);
        // The third room receives the packets in the order they were published.
        Assert.Equal(new[] { "screenshot", "drawing" }, carolSees.Data.Select(data => data.Topic));
    }

    [Fact]
    public async Task A_frame_captured_on_a_shared_track_reaches_the_other_rooms_renderer()
    {
        var room = "share-" + Guid.NewGuid();
        var library = new LiveKitLibrary(new NoDevices());
        var sharer = (LiveKitRoom)library.CreateRoom(Options());
        var viewer = (LiveKitRoom)library.CreateRoom(Options());
        var viewerSees = new Recorder();
        viewer.Add(viewerSees);
        await sharer.ConnectAsync(Url, LiveKitServer.MintToken(room, "sharer"));
        await viewer.ConnectAsync(Url, LiveKitServer.MintToken(room, "viewer"));

        // A buffer track takes its frames from the test rather than from a device, so NoDevices
        // still suffices. Its frames are 4×2 pixels.
        var track = await library.CreateBufferTrackAsync("screen", TrackSource.ScreenShareVideo, new BufferCaptureOptions(new VideoDimensions(4, 2), 15));
        await sharer.LocalParticipant.PublishAsync(track);
        // The viewer's subscription to the shared track shows that publishing reached the other
        // room.
        await EventuallyAsync(() => viewerSees.Subscribed.Count == 1);
        var publication = viewerSees.Subscribed[0];
        Assert.Equal(TrackSource.ScreenShareVideo, publication.Source);

        // The renderer is attached to the viewer's subscribed remote track, so only frames that
        // made the trip are counted.
        var renderer = new Renderer();
        ((IVideoTrack)publication.Track!).Add(renderer);
        // 4 × 2 pixels × 4 bytes of RGBA gives 32 bytes, all 255, which is an opaque white frame.
        var rgba = Enumerable.Repeat((byte)255, 4 * 2 * 4).ToArray();
        // Capture is repeated on every check until at least one frame reaches the renderer.
        await EventuallyAsync(() =>
        {
            track.Capture(new VideoFrame(4, 2, VideoFrameFormat.RGBA, rgba, 1_000));
            return renderer.Frames.Count > 0;
        });
        var frame = renderer.Frames.First();
        // The frame arrives at the same size but as I420, although RGBA was captured.
        Assert.Equal((4, 2, VideoFrameFormat.I420), (frame.Width, frame.Height, frame.Format));
        Assert.Equal(235, frame.Data.Span[0]); // white, in I420's luma range
    }

    [Fact]
    public async Task A_full_reconnect_reports_each_local_track_unpublished_under_its_old_sid_and_published_under_a_new_one()
    {
        var room = "reconnect-" + Guid.NewGuid();
        var library = new LiveKitLibrary(new NoDevices());
        var alice = (LiveKitRoom)library.CreateRoom(Options());
        var aliceSees = new Recorder();
        alice.Add(aliceSees);
        await alice.ConnectAsync(Url, LiveKitServer.MintToken(room, "alice"));
        var track = await library.CreateBufferTrackAsync("screen", TrackSource.ScreenShareVideo, new BufferCaptureOptions(new VideoDimensions(4, 2), 15));
        // The returned publication carries the first Sid, which is kept to compare against after
        // the reconnect.
        var first = await alice.LocalParticipant.PublishAsync(track);
        await EventuallyAsync(() => aliceSees.Published.Count == 1);

        // After a full reconnect, the recorder should see one unpublish under the old Sid and a
        // second publish for the same track.
        await alice.SimulateFullReconnectAsync();

        await EventuallyAsync(() => aliceSees.Unpublished.Count == 1 && aliceSees.Published.Count == 2);
        Assert.Equal(first.Sid, aliceSees.Unpublished[0].Sid);
        var current = aliceSees.Published[1];
        // The new publication wraps the very same track object, and the track's own Sid is updated
        // to the new one.
        Assert.NotEqual(first.Sid, current.Sid);
        Assert.Same(track, current.Track);
        Assert.Equal(current.Sid, track.Sid);
    }

    /// <summary>
    /// Every room uses default publish options with AdaptiveStream and Dynacast off, which matches
    /// Renderer reporting adaptive stream as disabled.
    /// </summary>
    private static RoomOptions Options() =>
        new(new VideoPublishOptions(), new AudioPublishOptions(), AdaptiveStream: false, Dynacast: false);

    /// <summary>
    /// Appends each delegate callback it implements to its own list, storing the participant
    /// identity, the publication, or the decoded text.
    /// </summary>
    private sealed class Recorder : IRoomDelegate
    {
        public List<string> Connected { get; } = [];
        public List<string> Disconnected { get; } = [];
        public List<string> AttributesOf { get; } = [];
        public List<(string? Identity, string Topic, string Text)> Data { get; } = [];
        public List<string> Metadata { get; } = [];
        public List<IRemoteTrackPublication> Subscribed { get; } = [];
        public List<ITrackPublication> Published { get; } = [];
        public List<ITrackPublication> Unpublished { get; } = [];

        public void ParticipantDidConnect(IRemoteParticipant participant) => Connected.Add(participant.Identity);
        public void ParticipantDidDisconnect(IRemoteParticipant participant) => Disconnected.Add(participant.Identity);
        public void ParticipantDidUpdateAttributes(IParticipant participant) => AttributesOf.Add(participant.Identity);
        /// <summary>
        /// The participant is read with ?., so a data packet without a participant is recorded with
        /// a null identity instead of throwing.
        /// </summary>
        public void DidReceiveData(IRemoteParticipant participant, byte[] data, string topic) =>
            Data.Add((participant?.Identity, topic, Encoding.UTF8.GetString(data)));
        public void DidUpdateMetadata(string metadata) => Metadata.Add(metadata);
        public void ParticipantDidSubscribeTrack(IRemoteParticipant participant, IRemoteTrackPublication publication) => Subscribed.Add(publication);
        public void ParticipantDidPublishTrack(IParticipant participant, ITrackPublication publication) => Published.Add(publication);
        public void ParticipantDidUnpublishTrack(IParticipant participant, ITrackPublication publication) => Unpublished.Add(publication);
    }

    /// <summary>
    /// ConcurrentQueue lets Render add frames while the test reads them. The renderer reports
    /// adaptive stream as off and gives a default size.
    /// </summary>
    private sealed class Renderer : IVideoRenderer
    {
        public System.Collections.Concurrent.ConcurrentQueue<VideoFrame> Frames { get; } = new();
        public bool IsAdaptiveStreamEnabled => false;
        public VideoDimensions AdaptiveStreamSize => default;
        public void Render(VideoFrame frame) => Frames.Enqueue(frame);
    }

    /// <summary>A machine without audio devices or cameras.</summary>
    internal sealed class NoDevices : ICaptureDevices
    {
        public IReadOnlyList<AudioDevice> InputDevices() => [];
        public IReadOnlyList<AudioDevice> OutputDevices() => [];
        /// <summary>
        /// Every open throws, so a test using this class fails loudly if the library touches a
        /// microphone, camera or speaker.
        /// </summary>
        public IAudioCaptureSource OpenMicrophone(AudioDevice device) => throw new InvalidOperationException("no microphone");
        public IVideoCaptureSource OpenCamera(CameraCaptureOptions options) => throw new InvalidOperationException("no camera");
        public IAudioPlayout Playout(AudioDevice device) => throw new InvalidOperationException("no speaker");
    }

    /// <summary>A microphone the test speaks into and a speaker that keeps what it is given.</summary>
    private sealed class Devices : ICaptureDevices, IAudioCaptureSource, IAudioPlayout
    {
        /// <summary>
        /// Start sets this and Stop clears it. The test calls it to push captured samples, and a
        /// null value means capture has not started.
        /// </summary>
        public AudioCaptureSink? Sink { get; private set; }
        /// <summary>
        /// Holds one entry per Play call: the track Sid, the sample rate and the peak absolute
        /// sample.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<(string Sid, int Rate, int Loudest)> Played { get; } = new();

        public IReadOnlyList<AudioDevice> InputDevices() => [new("mic", "Microphone", true)];
        public IReadOnlyList<AudioDevice> OutputDevices() => [new("speaker", "Speaker", true)];
        /// <summary>
        /// The same object serves as microphone and speaker, so one instance links a room's capture
        /// and playout to the test.
        /// </summary>
        public IAudioCaptureSource OpenMicrophone(AudioDevice device) => this;
        public IVideoCaptureSource OpenCamera(CameraCaptureOptions options) => throw new InvalidOperationException("no camera");
        public IAudioPlayout Playout(AudioDevice device) => this;

        /// <summary>
        /// Capture is fixed at 48 kHz mono, which matches the 480-sample, 10 ms tone the test
        /// pushes.
        /// </summary>
        public int SampleRate => 48000;
        public int Channels => 1;
        public void Start(AudioCaptureSink sink) => Sink = sink;
        public void Stop() => Sink = null;

        public event AudioRenderedHandler? Rendered;
        public void Play(string trackSid, ReadOnlySpan<short> interleaved, int sampleRate, int channels)
        {
            var loudest = 0;
            // The peak is taken as int, because Math.Abs of short.MinValue is 32768, which does
            // not fit in a short.
            foreach (var sample in interleaved)
                loudest = Math.Max(loudest, Math.Abs((int)sample));
            Played.Enqueue((trackSid, sampleRate, loudest));
        }
        public void Ended(string trackSid) { }
    }
}
