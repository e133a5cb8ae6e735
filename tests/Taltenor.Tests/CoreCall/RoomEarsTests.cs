using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public class RoomEarsTests
{
    /// <summary>
    /// A fake microphone that reports a fixed format and records every device id it is opened with.
    /// </summary>
    sealed class Microphone(RoomAudioFormat format) : IRoomAudioInput
    {
        public readonly List<string?> Opened = [];
        /// <summary>
        /// Empty accessors: the fake never changes configuration, so handlers need not be kept.
        /// </summary>
        public event Action? ConfigurationChanged { add { } remove { } }
        public bool IsRunning { get; private set; }
        public RoomAudioFormat Format(RoomAudioInputRequest request) => format;
        public void Start(RoomAudioInputRequest request, RoomAudioTap tap) { Opened.Add(request.DeviceId); IsRunning = true; }
        public void Stop() => IsRunning = false;
    }

    /// <summary>
    /// A fake speaker that records the device id it is attached to and always succeeds.
    /// </summary>
    sealed class Speaker : IRoomTokenOutput
    {
        public readonly List<string?> Attached = [];
        public event Action? ConfigurationChanged { add { } remove { } }
        public double SampleRate { get; private set; }
        public bool IsPlaying { get; private set; }
        public bool Attach(double sampleRate, string? deviceId) { Attached.Add(deviceId); SampleRate = sampleRate; return true; }
        public void Play() => IsPlaying = true;
        public void Schedule(float[] mono) { }
        public void Detach() => IsPlaying = false;
    }

    /// <summary>
    /// Completes with null when the ears open, or with the failure reason.
    /// </summary>
    static (RoomEarsEvents Events, Task<string?> Outcome) Watch()
    {
        // Continuations run asynchronously, so the awaiting test does not run inside the
        // listener's callback.
        var outcome = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return (new RoomEarsEvents((_, _, _) => { }, _ => { }, (_, _) => { },
            onOpened: () => outcome.TrySetResult(null), onOpenFailed: reason => outcome.TrySetResult(reason)), outcome.Task);
    }

    [Fact]
    public async Task The_ears_open_the_picked_microphone_and_play_tokens_on_the_picked_speaker()
    {
        var microphone = new Microphone(new RoomAudioFormat(48_000, 1));
        var speaker = new Speaker();
        using var ears = new RoomAudioListener(microphone, speaker);
        // Chosen before Start; both ids must reach the fakes unchanged.
        ears.UseDevices("mic-2", "spk-3");
        var (events, outcome) = Watch();

        ears.Start("ana", new SmartRoomAudioPreferences(), events);

        Assert.Null(await outcome.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["mic-2"], microphone.Opened);
        Assert.Equal(["spk-3"], speaker.Attached);
        Assert.True(ears.IsRunning);
        Assert.True(speaker.IsPlaying);
        ears.Stop();
    }

    [Fact]
    public async Task Ears_with_no_input_device_stay_shut_and_say_why()
    {
        // A format of 0 Hz and 0 channels means no usable input, so Start is never called.
        var microphone = new Microphone(new RoomAudioFormat(0, 0));
        using var ears = new RoomAudioListener(microphone, new Speaker());
        var (events, outcome) = Watch();

        ears.Start("ana", new SmartRoomAudioPreferences(), events);

        Assert.Equal("no input device", await outcome.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(microphone.Opened);
        Assert.Equal("no input device", ears.LastError);
    }
}
