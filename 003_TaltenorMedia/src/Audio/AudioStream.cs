/*
 * Runs one shared-mode, event-driven WASAPI stream on a dedicated background thread, leaving the
 * per-period work to subclasses through Service. Start launches the thread and blocks until the
 * endpoint is opened or fails, rethrowing any open error on the caller's thread. The thread opens
 * the device, picks or converts the format, records what was opened, then loops on the endpoint
 * event until Stop clears the running flag or Service reports a failure. Errors after opening are
 * logged and passed to Ended; the finally block releases every native resource.
 */
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Audio;

/// <summary>What Windows opened, with what it measured.</summary>
public sealed record OpenedStream(
    string DeviceId,
    string DeviceName,
    string EndpointFormat,
    string StreamFormat,
    bool Raw,
    bool RawSupported,
    bool Converted,
    double PeriodMilliseconds,
    double BufferMilliseconds);

/// <summary>
/// One event-driven, shared-mode WASAPI stream on its own MTA thread. The loop waits on the
/// endpoint's own event handle and never sleeps.
/// </summary>
internal abstract class AudioStream : IDisposable
{
    private readonly string _label;
    /// <summary>
    /// Set once by the stream thread, either after a successful start or after storing an open
    /// error, so Start can stop waiting.
    /// </summary>
    private readonly ManualResetEventSlim _opened = new(false);
    private Thread? _thread;
    private Exception? _openError;
    /// <summary>
    /// Volatile because Stop writes it on another thread while the loop reads it each period.
    /// </summary>
    private volatile bool _running;

    protected AudioStream(string label, DataFlow flow, StreamRequest request, Action<string> log)
    {
        _label = label;
        Flow = flow;
        Request = request;
        Log = log;
    }

    protected DataFlow Flow { get; }
    protected StreamRequest Request { get; }
    protected Action<string> Log { get; }
    protected bool Running => _running;

    public OpenedStream? Opened { get; private set; }
    public StreamFormat? Format { get; private set; }

    /// <summary>Raised on an engine thread if the stream stops — a device leaving, or Windows taking it.</summary>
    public event Action<AudioStream, Exception?>? Ended;

    /// <summary>
    /// A stream can be started once; a second call throws even after Stop.
    /// </summary>
    public void Start()
    {
        if (_thread is not null) throw new InvalidOperationException("A stream starts once.");
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = _label, Priority = ThreadPriority.Highest };
        _thread.Start();
        // On timeout the thread is told to stop and a TimeoutException is thrown.
        if (!_opened.Wait(TimeSpan.FromSeconds(5)))
        {
            Stop();
            throw new TimeoutException($"{_label}: the endpoint did not open within 5 s.");
        }
        // The thread has already set _opened and is unwinding; a bounded join lets it release
        // resources before the error is rethrown.
        if (_openError is { } error)
        {
            _thread.Join(TimeSpan.FromSeconds(2));
            throw error;
        }
    }

    public void Stop()
    {
        _running = false;
        // Skips the join when called from the stream thread itself, as from an Ended handler,
        // since a thread cannot wait for itself; other callers wait at most 3 s.
        if (_thread is { } thread && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(3));
    }

    public void Dispose() => Stop();

    /// <summary>The endpoint object, short-lived, still open. Called once before the stream starts.</summary>
    protected virtual void Prepare(nint audioClient, nint service)
    {
    }

    /// <summary>Extra Initialize flags for this stream's audio client.</summary>
    protected virtual uint ExtraFlags => 0;

    /// <summary>
    /// The engine's job. Called each time the endpoint signals a period; a negative HRESULT
    /// means the device failed and ends the stream.
    /// </summary>
    protected abstract int Service(nint audioClient, nint service);

    protected abstract Guid ServiceId { get; }

    // ------------------------------------------------------------- the thread

    private unsafe void Run()
    {
        Wasapi.EnterMta();
        // Paired with LeaveProAudio in the finally block, whatever path the thread takes out.
        var thread = Wasapi.JoinProAudio();
        nint endpoint = 0, audioClient = 0, client2 = 0, service = 0, handle = 0;
        WaveFormat* mix = null;
        bool started = false;
        try
        {
            var endpoints = AudioEndpoints.Shared;
            endpoint = endpoints.Open(Flow, Request.DeviceId);
            if (endpoint == 0)
                throw new AudioDeviceException(Request.DeviceId is { } deviceId
                    ? $"The device {deviceId} is not plugged in." : $"Windows has no {(Flow == DataFlow.Capture ? "microphone" : "speaker")}.", unchecked((int)0x80070490));
            var id = Wasapi.Id(endpoint);
            var name = AudioEndpoints.Name(endpoint, id);
            bool rawSupported = Wasapi.BoolProperty(endpoint, Wasapi.RawProcessingSupported) == true;

            audioClient = Wasapi.Activate(endpoint, Wasapi.IidAudioClient);
            client2 = ComCall.Query(audioClient, Wasapi.IidAudioClient2);
            bool raw = false;
            // Raw mode is set only when requested and supported; if it was not set, client
            // properties are set with raw off.
            if (client2 != 0)
            {
                if (Request.Raw && rawSupported) raw = Wasapi.SetClientProperties(client2, true);
                if (!raw) Wasapi.SetClientProperties(client2, false);
            }

            mix = Wasapi.MixFormat(audioClient);
            var endpointFormat = StreamFormat.Read(mix);
            var (defaultPeriod, _) = Wasapi.DevicePeriod(audioClient);
            // Subclass flags are added on top of the fixed base flags.
            uint flags = 0x000C0000u | ExtraFlags;
            // Initialize takes 100 ns units: the default 40 ms gives 400,000.
            long bufferDuration = Request.BufferMilliseconds * 10_000L;

            // Open the mix format as it is when it is float32 at the wanted rate; otherwise ask
            // Windows to convert to float32 at the wanted rate.
            bool converted = false;
            StreamFormat opened;
            int hr;
            // The mix format is used as is only when it is 32-bit float and no other rate was
            // asked for; a 48000 Hz float mix with 44100 requested goes to the converting branch
            // instead.
            if ((Request.SampleRate is not { } rate || rate == endpointFormat.SampleRate)
                && endpointFormat.IsFloat && endpointFormat.BitsPerSample == 32)
            {
                opened = endpointFormat;
                hr = Wasapi.Initialize(audioClient, flags, bufferDuration, mix);
            }
            else
            {
                // Keeps the mix format's channel count and mask and asks Windows to convert PCM to
                // float at the target rate.
                var wanted = StreamFormat.Float(Request.SampleRate ?? endpointFormat.SampleRate, endpointFormat.Channels, endpointFormat.ChannelMask);
                opened = StreamFormat.Read(&wanted.Format);
                converted = true;
                hr = Wasapi.Initialize(audioClient, flags | Wasapi.AutoConvertPcm | Wasapi.SrcDefaultQuality,
                    bufferDuration, &wanted.Format);
            }
            Wasapi.Check(hr, $"{_label}: IAudioClient.Initialize ({opened})");
            Format = opened;

            handle = Wasapi.CreateEventW(0, 0, 0, 0);
            Wasapi.SetEventHandle(audioClient, handle);
            service = Wasapi.Service(audioClient, ServiceId);
            Wasapi.OptOutOfDucking(audioClient);
            uint buffer = Wasapi.BufferSize(audioClient);
            // The device period comes in 100 ns units, so 100,000 reads as 10 ms; the buffer is in
            // frames, so 480 frames at 48000 Hz reads as 10 ms.
            Opened = new OpenedStream(id, name, endpointFormat.ToString(), opened.ToString(), raw, rawSupported, converted,
                defaultPeriod / 10_000d, buffer * 1000d / opened.SampleRate);

            // Runs before the client starts, with the render or capture service already obtained.
            Prepare(audioClient, service);
            Wasapi.Start(audioClient);
            started = true;
            _opened.Set();
            Log($"{_label}: opened {name} ({Opened})");

            while (_running)
            {
                // The 20 ms timeout lets the loop see Stop even when no event arrives; Service
                // also runs after a timeout.
                Wasapi.WaitForSingleObject(handle, 20);
                if (!_running) break;
                int work = Service(audioClient, service);
                // A negative HRESULT from Service ends the loop, and Ended is raised on this
                // thread.
                if (work < 0)
                {
                    var error = new AudioDeviceException(
                        $"{_label}: {name} stopped (0x{work:X8})", work);
                    Log(error.Message);
                    _running = false;
                    Ended?.Invoke(this, error);
                    break;
                }
            }
        }
        catch (Exception error)
        {
            // Before _opened is set the error belongs to Start, which rethrows it; afterwards it
            // goes to the log and Ended.
            if (!_opened.IsSet)
            {
                _openError = error;
                _opened.Set();
            }
            else
            {
                Log($"{_label}: {error.Message}");
                Ended?.Invoke(this, error);
            }
        }
        finally
        {
            // Stop is called only if Start succeeded; the rest is released in reverse order of
            // acquisition, and zero references are handed to Release as well.
            if (started) Wasapi.Stop(audioClient);
            ComCall.Release(service);
            if (mix is not null) Marshal.FreeCoTaskMem((nint)mix);
            ComCall.Release(client2);
            ComCall.Release(audioClient);
            ComCall.Release(endpoint);
            if (handle != 0) Wasapi.CloseHandle(handle);
            Wasapi.LeaveProAudio(thread);
            _running = false;
        }
    }
}
