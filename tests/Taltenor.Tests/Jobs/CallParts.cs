using System.Collections.Concurrent;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.LiveKit;
using Taltenor.Media.Audio;
using Taltenor.Media.Effects;
using Xunit;
using ServerStandIn = Taltenor.Tests.Server.StandIn;

namespace Taltenor.Tests.Jobs;

/// <summary>
/// The call joined as AppDelegate.DidFinishLaunching joins it (gaps/app.md A.2 step 5): a CallSession over
/// LiveKitLibrary (004) and the LiveKit stand-in, with the idle-music tracks and camera effects of 003, then the
/// joins WireCall, ShowCallSurface, LeaveCall and ApplyCallPreferences make, over <see cref="AppParts"/>.
/// The Windows devices are the host: a microphone and camera the test feeds, a speaker and sound clips that keep
/// what they are given.
/// </summary>
public sealed class CallParts : IAsyncDisposable
{
    public required AppParts App { get; init; }
    public required HostDevices Devices { get; init; }
    public required HostSounds Sounds { get; init; }
    public required LiveKitLibrary LiveKit { get; init; }
    public required PreferencesStore Preferences { get; init; }
    /// <summary>The app's language (AppDelegate's <c>_l</c>), which the call speaks.</summary>
    public required Localization L { get; init; }
    public required RemoteIdleMusicTracks IdleMusicTracks { get; init; }
    public required CallSession Call { get; init; }
    /// <summary>The UI thread the call runs on, for what the user presses.</summary>
    public required UiThread Ui { get; init; }
    public ConcurrentQueue<CallSession.State> States { get; } = new();

    /// <summary>Seated member n of the seeded "Calls" workspace (odd seats own it): each test takes seats of its own.</summary>
    public static Task<CallParts> StartAsync(int seat, SmartRoomAudioCoordinator? smartRoomAudio = null) =>
        StartAsync($"call{seat}@taltenor.test", $"call{seat}-password", smartRoomAudio);

    /// <summary>Seats n and n + 1 in a new room of n's, each seeing the other.</summary>
    public static async Task<(CallParts Ana, CallParts Ben, string RoomId)> BothInARoomAsync(int seat, string name)
    {
        var ana = await StartAsync(seat);
        var ben = await StartAsync(seat + 1);
        var roomId = await ana.NewRoomAsync(name);
        await ben.App.Workspaces.ReloadRoomsAsync();
        await ana.JoinAsync(roomId);
        await ben.JoinAsync(roomId);
        await AppParts.EventuallyAsync(() => ana.Call.Participants.Count == 2 && ben.Call.Participants.Count == 2);
        return (ana, ben, roomId);
    }

    /// <summary>Ana and Ben of the seed in a new room of Ana's in Acme, both in the call with presence connected;
    /// <paramref name="beforeJoin"/> runs for Ana before the room is made.</summary>
    public static async Task<(CallParts Ana, CallParts Ben)> AnaAndBenInAcmeAsync(string name, Func<CallParts, Task>? beforeJoin = null)
    {
        var ana = await StartAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        var ben = await StartAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        foreach (var parts in new[] { ana, ben })
            await parts.App.Workspaces.SelectAsync(parts.App.Workspaces.Workspaces.First(w => w.Slug == "acme"));
        if (beforeJoin != null) await beforeJoin(ana);
        var roomId = await ana.NewRoomAsync(name);
        await ben.App.Workspaces.ReloadRoomsAsync();
        Assert.True(await ana.JoinAsync(roomId));
        Assert.True(await ben.JoinAsync(roomId));
        await AppParts.EventuallyAsync(() => ana.Call.IsInCall && ben.Call.IsInCall
            && ana.App.Presence.Status is PresenceSocket.Status.Connected && ben.App.Presence.Status is PresenceSocket.Status.Connected);
        return (ana, ben);
    }

    public static async Task<CallParts> StartAsync(string email, string password, SmartRoomAudioCoordinator? smartRoomAudio = null)
    {
        var app = await AppParts.StartAsync();
        var devices = new HostDevices();
        var sounds = new HostSounds();
        var liveKit = new LiveKitLibrary(devices);
        // The app makes the call on its UI thread; here a thread of its own stands for it.
        var ui = new UiThread();
        var outer = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        var idleMusicTracks = new RemoteIdleMusicTracks(folder: Path.Combine(Path.GetTempPath(), "taltenor-tests", Guid.NewGuid().ToString("N")));
        var preferences = new PreferencesStore(new PreferencesAPI(app.Client, app.Session.AccessTokenForRequestAsync));
        var l = new Localization();
        var call = new CallSession(
            app.Api,
            devices: new DeviceCatalog(devices),
            settings: new DeviceSettings(app.Defaults),
            smartRoomAudio: smartRoomAudio ?? new SmartRoomAudioCoordinator(new RoomAudioListener(devices, devices), mainThread: ui),
            liveKit: liveKit,
            sounds: sounds,
            idleMusicTracks: new HostIdleMusicTracks(idleMusicTracks, sounds),
            cameraEffects: new CameraEffects(() => new CameraEffectProcessor(_ => { }, allowDirectML: false)),
            frameCapture: devices) { Localization = l };
        devices.DeviceLost += (kind, id) => call.NoteDeviceLost(kind, id!);
        SynchronizationContext.SetSynchronizationContext(outer);
        var parts = new CallParts { App = app, Devices = devices, Sounds = sounds, LiveKit = liveKit, Preferences = preferences, L = l, IdleMusicTracks = idleMusicTracks, Call = call, Ui = ui };
        parts.WireCall();
        // Signed in on the UI thread, as the app is: presence then delivers its events there, with the call's own.
        await parts.OnUiAsync(() => app.SignInAsync(email, password));
        await preferences.LoadAsync();
        parts.ApplyCallPreferences();
        return parts;
    }

    /// <summary>AppDelegate.WireCall's joins that reach the core (the views and tray left out).</summary>
    private void WireCall()
    {
        var (call, session, workspaces, presence, api) = (Call, App.Session, App.Workspaces, App.Presence, App.Api);
        presence.OnKnock = call.ReceiveKnock;
        presence.OnKnockAnswered = answer =>
        {
            if (answer.UserId != session.User?.Id)
            {
                call.KnockWasAnswered(answer);
                return;
            }
            call.KnockAnswered(answer.Approved);
        };
        presence.OnMessage = message =>
        {
            if (message.RoomId != call.RoomId) return;
            var chatMessage = message.Message.Message;
            call.Uploads.NoteServerMessage(chatMessage);
            call.Chat.Append(chatMessage, false, true);
        };
        presence.OnMeetingUpdated = card => call.Chat.UpdateMeeting(card);
        presence.OnMessageUpdated = message =>
        {
            if (message.RoomId == call.RoomId) call.Chat.Update(message.Message.Message);
        };
        presence.OnTyping = typing =>
        {
            if (typing.RoomId != call.RoomId || typing.UserId == session.User?.Id) return;
            call.Chat.NoteTyping(typing.UserId, typing.Name);
        };
        presence.OnChatCleared = roomId =>
        {
            if (roomId == call.RoomId) call.Chat.ClearHistory();
        };
        call.HasAccount = () => session.State is AuthSession.SessionState.SignedInState;
        call.SocketCarriesChatUpdates = () => call.MemberWorkspaceId is { } id
            && presence.Status is PresenceSocket.Status.Connected && workspaces.Selected?.Id == id;
        call.OnTypingLocally = () =>
        {
            if (call.RoomId is { } roomId) presence.Typing(roomId);
        };
        call.OnCameraEffectsChanged = effects => Preferences.UpdateAsync(previous => previous with { CameraEffects = effects });
        call.OnAvatarCaptured = async photoUrl =>
        {
            await api.SetAvatarAsync(photoUrl);
            await session.RefreshUserAsync();
            return session.User?.AvatarUrl;
        };
        call.OnStateChange = state =>
        {
            States.Enqueue(state);
            // ShowCallSurface: presence enter once connected.
            if (state is CallSession.State.Connected && call.CurrentState is CallSession.State.Connected
                && call.RoomId is { } roomId && workspaces.Rooms.Any(room => room.Id == roomId))
                presence.Enter(roomId);
        };
    }

    /// <summary>AppDelegate.ApplyCallPreferences.</summary>
    public void ApplyCallPreferences()
    {
        var preferences = Preferences;
        Call.PhraseVoice = () => (preferences.Preferences.PhraseLanguage
            ?? EffectiveLanguage.Of(preferences.Preferences.Language, null), preferences.Preferences.Gender ?? default);
        Call.IsIdleMusicEnabled = () => preferences.Preferences.IdleMusic;
        Call.LocalAvatarKey = App.Session.User?.AvatarUrl;
        Call.ApplyCameraEffects(preferences.Preferences.CameraEffects);
        Call.ApplySmartRoomAudio(preferences.Preferences.SmartRoomAudio);
    }

    /// <summary>AppDelegate.JoinAndLoadAsync.</summary>
    public Task<bool> JoinAsync(string roomId) => OnUiAsync(async () =>
    {
        var joined = await Call.JoinAsync(roomId);
        await Call.LoadChatHistoryAsync();
        return joined;
    });

    /// <summary>Runs on the call's UI thread, where the app's views call it (the session is not safe from two threads).</summary>
    public Task OnUiAsync(Func<Task> action) => OnUiAsync(async () => { await action(); return true; });

    public Task OnUiAsync(Action action) => OnUiAsync(() => { action(); return Task.CompletedTask; });

    public async Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        var started = new TaskCompletionSource<Task<T>>();
        Ui.Post(_ => started.SetResult(action()), null);
        var deadline = TimeSpan.FromSeconds(30); // a stuck UI thread fails the test instead of hanging the run
        return await (await started.Task.WaitAsync(deadline)).WaitAsync(deadline);
    }

    /// <summary>AppDelegate.LeaveCall: presence leave, then the call's.</summary>
    public Task LeaveAsync() => OnUiAsync(async () =>
    {
        if (Call.RoomId is { } roomId && App.Workspaces.Rooms.Any(room => room.Id == roomId)) App.Presence.Leave(roomId);
        await Call.LeaveAsync();
    });

    /// <summary>A room of its own in the signed-in member's selected workspace, so tests don't share one.</summary>
    public async Task<string> NewRoomAsync(string name)
    {
        var suffix = Guid.NewGuid().ToString("N")[..6];
        var room = await App.Api.CreateRoomAsync(App.Workspaces.Selected!.Id, name + " " + suffix, name.ToLowerInvariant() + "-" + suffix);
        await App.Workspaces.ReloadRoomsAsync();
        return room.Id;
    }

    public async ValueTask DisposeAsync()
    {
        try { await OnUiAsync(Call.LeaveAsync); } catch (Exception) { }
        await App.DisposeAsync();
    }

    /// <summary>The host's devices (MediaDevices on Windows): a microphone and camera the test feeds, a speaker that keeps
    /// what it plays, and the lists the call offers.</summary>
    public sealed class HostDevices : ICaptureDevices, IAudioCaptureSource, IVideoCaptureSource, IAudioPlayout, ICameraFrameCapture,
        IRoomAudioInput, IRoomTokenOutput, IDeviceQuery
    {
        public AudioCaptureSink? Microphone { get; private set; }
        public Action<VideoFrame>? Camera { get; private set; }
        public ConcurrentQueue<string> Played { get; } = new();

        public IReadOnlyList<AudioDevice> InputDevices() => [new("mic-1", "Microphone", true), new("mic-2", "Headset", false)];
        public IReadOnlyList<AudioDevice> OutputDevices() => [new("speaker-1", "Speakers", true)];
        public IAudioCaptureSource OpenMicrophone(AudioDevice device) => this;
        public IVideoCaptureSource OpenCamera(CameraCaptureOptions options) => this;
        public IAudioPlayout Playout(AudioDevice device) => this;
        IReadOnlyList<DeviceOption> IDeviceQuery.InputDevices() => [.. InputDevices().Select(d => new DeviceOption(d.DeviceId, d.Name, d.IsDefault))];
        IReadOnlyList<DeviceOption> IDeviceQuery.OutputDevices() => [.. OutputDevices().Select(d => new DeviceOption(d.DeviceId, d.Name, d.IsDefault))];
        public IReadOnlyList<DeviceOption> Cameras() => [new("cam-1", "Camera", false)];
        public event Action? DevicesChanged { add { } remove { } }
        public event Action<DeviceKind, string?>? DeviceLost;
        /// <summary>A device stops while in use, as MediaDevices reports it.</summary>
        public void Lose(DeviceKind kind, string id) => DeviceLost?.Invoke(kind, id);

        public int SampleRate => 48000;
        public int Channels => 1;
        public void Start(AudioCaptureSink sink) => Microphone = sink;
        public void Start(Action<VideoFrame> sink) => Camera = sink;
        void IAudioCaptureSource.Stop() => Microphone = null;
        void IVideoCaptureSource.Stop() => Camera = null;

        public event AudioRenderedHandler? Rendered;
        public void Play(string trackSid, ReadOnlySpan<short> interleaved, int sampleRate, int channels)
        {
            Played.Enqueue(trackSid);
            Rendered?.Invoke(interleaved, sampleRate, channels);
        }
        public void Ended(string trackSid) { }

        // The room's ears (WasapiRoomAudioInput / WasapiTokenOutput on Windows): a quiet room, tokens kept.
        public event Action? ConfigurationChanged { add { } remove { } }
        public RoomAudioTap? RoomTap { get; private set; }
        public ConcurrentQueue<float[]> Tokens { get; } = new();
        bool IRoomAudioInput.IsRunning => RoomTap != null;
        public RoomAudioFormat Format(RoomAudioInputRequest request) => new(48000, 1);
        public void Start(RoomAudioInputRequest request, RoomAudioTap tap) => RoomTap = tap;
        void IRoomAudioInput.Stop() => RoomTap = null;
        double IRoomTokenOutput.SampleRate => 48000;
        bool IRoomTokenOutput.IsPlaying => IsTokenOutputPlaying;
        public bool IsTokenOutputPlaying { get; private set; }
        public bool Attach(double sampleRate, string? deviceId) => true;
        void IRoomTokenOutput.Play() => IsTokenOutputPlaying = true;
        public void Schedule(float[] mono) => Tokens.Enqueue(mono);
        public void Detach() => IsTokenOutputPlaying = false;

        /// <summary>A grey frame from the camera.</summary>
        public static VideoFrame Frame(int width = 64, int height = 48) =>
            new(width, height, VideoFrameFormat.BGRA, Enumerable.Repeat((byte)128, width * height * 4).ToArray(), 0);

        /// <summary>CameraFrameCapture less its WinUI preview: the track's first frame as a PNG data URL.</summary>
        public async Task<CameraSnapshot?> FirstFrameAsync(ILocalVideoTrack track, bool mirrored, TimeSpan timeout)
        {
            Camera?.Invoke(Frame());
            await Task.Yield();
            var pixels = VideoFramePixels.ToBgra(Frame(), mirrored);
            return pixels is null ? null : new CameraSnapshot("data:image/png;base64," + Convert.ToBase64String(pixels.Value.Bgra), new object());
        }
    }

    /// <summary>The app's UI thread: one thread running what is posted to it, in order.</summary>
    public sealed class UiThread : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public UiThread()
        {
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                    try { callback(state); } catch (Exception) { }
            }) { IsBackground = true, Name = "ui" };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));
    }

    /// <summary>The host's sound output: clips that note being played, and a clip that doesn't loop ends soon after.</summary>
    public sealed class HostSounds : ISoundLibrary
    {
        public ConcurrentQueue<string> Played { get; } = new();
        public ISoundClip Load(string resourceName) => new Clip(this, resourceName);
        public bool Contains(string resourceName) => true;
        public bool OutputExists(string deviceId) => true;

        private sealed class Clip(HostSounds owner, string name) : ISoundClip
        {
            public double Volume { get; set; } = 1;
            public bool Loops { get; set; }
            public bool IsPlaying { get; private set; }
            public TimeSpan CurrentTime { get; set; }
            public string? OutputDeviceId { get; set; }
            public bool Play()
            {
                owner.Played.Enqueue(name);
                _ = EndAsync();
                return IsPlaying = true;
            }
            public bool Pause() { IsPlaying = false; return true; }
            public bool Resume() => IsPlaying = true;
            public void Stop() => IsPlaying = false;
            public event Action? Finished;

            private async Task EndAsync()
            {
                await Task.Delay(50);
                if (Loops || !IsPlaying) return;
                IsPlaying = false;
                Finished?.Invoke();
            }
        }
    }

    /// <summary>The app's fetched idle tracks, played on the host's sound output: WinRT's MediaPlayer can't be made here.</summary>
    private sealed class HostIdleMusicTracks(RemoteIdleMusicTracks remote, HostSounds sounds) : IRemoteTracks
    {
        public bool IsCached(string name) => remote.IsCached(name);
        public ISoundClip? Load(string name) => remote.IsCached(name) ? sounds.Load(name) : null;
        public Task<bool> FetchAsync(string name) => remote.FetchAsync(name);
        public void Prune(IReadOnlyCollection<string> names) => remote.Prune(names);
    }
}
