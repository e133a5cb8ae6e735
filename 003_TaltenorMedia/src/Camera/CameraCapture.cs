using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Camera;

/// The Windows camera: an `IMFSourceReader` over the device's `IMFMediaSource`, opened and read on a thread of its own.
///
/// A lock guards the source, the reader and the camera control together with the flags that describe them. The frames are packed
/// into buffers that are reused and handed to the sink.
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed partial class CameraCapture : IVideoCaptureSource {
    public CameraCapture(CameraCaptureOptions options, Action<string> log) {
        _options = options;
        _log = log;
    }

    /// A camera that dies makes the source get a new one and carry on; the payload is the device asked for, when there was one.
    public event Action<string>? Lost;
    private readonly CameraCaptureOptions _options;
    private readonly Action<string> _log;
    private readonly Lock _lock = new();
    private Thread? _thread;
    private volatile bool _stopping;
    private nint _source;
    private nint _reader;
    private nint _cameraControl;
    private string? _openedId;
    private bool _exposurePrioritySupported;
    private long _frameIndex;
    private long _delivered;
    private long _dropped;
    private long _lastFrameTicks;
    private long _lastIntervalTicks;

    /// <summary>
    /// Media Foundation constants, kept under the names the code uses them by.
    /// </summary>
    private const uint MfVersion = 0x00020070;
    private const uint MfStartupLite = 1;
    private const uint FirstVideoStream = 0xFFFFFFFC;
    private const uint AllStreams = 0xFFFFFFFE;
    private const int NoMoreTypes = unchecked((int)0xC00D36B9);
    private const uint ReaderError = 1;
    private const uint EndOfStream = 2;
    private const uint CurrentMediaTypeChanged = 0x20;
    private const int AutoExposurePriority = 19;

    /// What the camera is streaming as, once it is.
    public string? Opened { get; private set; }
    /// What the camera was offered before that, which is what a report of a camera that wouldn't open has to say.
    public IReadOnlyList<string> Attempts { get; private set; } = [];

    /// The frames delivered, the frames dropped and the last interval between samples.
    public CameraCounters Counters => new(Interlocked.Read(ref _delivered), Interlocked.Read(ref _dropped), Interlocked.Read(ref _lastIntervalTicks) / 10_000.0);

    /// The time from capture to the sink and the time spent on each frame in the reading thread.
    public CameraTiming Timing => _timing.Read();

    public IReadOnlyList<string> Offered { get; private set; } = [];

    /// Throws when the camera won't open within `OpenTimeout` or the source offers nothing this can open.
    ///
    /// Opening waits, rather than returning and telling later: whether a camera opened is the one thing a caller that starts a call cannot do without.
    public void Start(Action<VideoFrame> sink) {
        // The running check and the reset of the stop flag happen together under the lock, so a
        // Stop still running from before cannot flag a run that has just begun.
        lock (_lock) {
            if (_thread != null) {
                throw new InvalidOperationException("The camera is already running.");
            }
            _stopping = false;
        }

        // The sink is retained by the reading thread.
        var opened = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => Run(sink, opened)) {
            IsBackground = true,
            Name = "Taltenor camera",
            Priority = ThreadPriority.AboveNormal,
        };
        // The COM objects made on this thread are also called from other threads under the lock
        // (the camera control); an MTA thread needs no marshalling for that.
        thread.SetApartmentState(ApartmentState.MTA);
        lock (_lock) {
            _thread = thread;
        }
        thread.Start();

        // Attempts is only assigned once Open returns or throws, so a timeout inside Open reports
        // the previous run's list, or none.
        if (!opened.Task.Wait(OpenTimeout)) {
            Stop();
            throw new InvalidOperationException($"The camera did not open within {OpenTimeout.TotalSeconds:0} s: {string.Join("; ", Attempts)}.");
        }

        // The error is set before the thread's finally runs, so the Join waits for Close and
        // MFShutdown; clearing the thread then lets Start be called again.
        if (opened.Task.Result is { } failure) {
            thread.Join();
            lock (_lock) {
                _thread = null;
            }
            throw new InvalidOperationException($"The camera did not start: {failure.Message}{(Attempts.Count > 0 ? $" ({string.Join("; ", Attempts)})" : "")}.", failure);
        }
    }

    /// <summary>
    /// Can be called when nothing runs and more than once; the read loop sees the flag only when a
    /// read returns.
    /// </summary>
    public void Stop() {
        Thread? thread;
        lock (_lock) {
            thread = _thread;
            _stopping = true;
        }

        if (thread == null) {
            return;
        }

        // A driver can keep the blocking read from returning; shutting the source down makes the read return so the reading
        // thread can end itself.
        if (!thread.Join(TimeSpan.FromSeconds(1))) {
            lock (_lock) {
                if (_source != 0) {
                    MediaFoundation.ShutdownSource(_source);
                }
            }

            // The thread is forgotten even when it has not ended.
            if (!thread.Join(OpenTimeout)) {
                _log("camera: the reading thread did not end");
            }
        }

        lock (_lock) {
            _thread = null;
        }
    }

    /// Whether the camera's automatic exposure priority is on; `null` when the device does not offer the control or it cannot be read.
    public unsafe bool? ExposurePriority {
        get {
            lock (_lock) {
                if (!_exposurePrioritySupported) {
                    return null;
                }

                var value = 0;
                var flags = 0;
                // Any non-zero value counts as on.
                return MediaFoundation.CameraControlGet(_cameraControl, AutoExposurePriority, &value, &flags) >= 0 ? value != 0 : null;
            }
        }
    }

    /// Turns the exposure priority on or off; false when the device does not offer the control or the driver refuses the value.
    public bool SetExposurePriority(bool enabled) {
        lock (_lock) {
            if (!_exposurePrioritySupported) {
                return false;
            }

            if (MediaFoundation.CameraControlSet(_cameraControl, AutoExposurePriority, enabled ? 1 : 0, 2) < 0) {
                return false;
            }
        }

        // Logged outside the lock, only when the driver accepted the value.
        _log($"camera: exposure priority {(enabled ? "on" : "off")}");
        return true;
    }

    /// Any `IAMCameraControl` property: its range, default and capabilities beside its current value and flags;
    /// `null` when the camera is not running or the property cannot be read.
    public unsafe (int Min, int Max, int Default, int Capabilities, int Value, int Flags)? CameraControl(int property) {
        // Null before Open has queried the control and again after Close has cleared it.
        lock (_lock) {
            if (_cameraControl == 0) {
                return null;
            }

            var min = 0;
            var max = 0;
            var step = 0;
            var @default = 0;
            var capabilities = 0;
            if (MediaFoundation.CameraControlGetRange(_cameraControl, property, &min, &max, &step, &@default, &capabilities) < 0) {
                return null;
            }

            var value = 0;
            var flags = 0;
            return MediaFoundation.CameraControlGet(_cameraControl, property, &value, &flags) < 0 ? null : (min, max, @default, capabilities, value, flags);
        }
    }

    /// Any `IAMCameraControl` property at a value, with the driver's own flags (`automatic`/`manual` is what flips the mode).
    public bool SetCameraControl(int property, int value, int flags) {
        lock (_lock) {
            return _cameraControl != 0 && MediaFoundation.CameraControlSet(_cameraControl, property, value, flags) >= 0;
        }
    }

    /// The thread: Media Foundation started, the camera opened, then read until it stops.
    private void Run(Action<VideoFrame> sink, TaskCompletionSource<Exception?> opened) {
        // The list is local to this run and published in the finally, so a failing Open still
        // leaves what it tried.
        var attempts = new List<string>();
        var started = false;
        try {
            // Media Foundation is started on the reading thread itself; the flag pairs MFShutdown
            // only with a startup that succeeded.
            ComCall.Check(MediaFoundation.MFStartup(MfVersion, MfStartupLite), nameof(MediaFoundation.MFStartup));
            started = true;
            Output output;
            try {
                output = Open(attempts);
            } finally {
                Attempts = attempts;
            }

            // From here on TrySetResult(error) returns false, so a failure while reading is logged
            // instead of reaching Start.
            opened.TrySetResult(null);
            Read(sink, output);
        } catch (Exception error) {
            if (!opened.TrySetResult(error)) {
                _log($"camera: stopped ({error.Message})");
            }
        } finally {
            // Close comes before MFShutdown so the source, reader and control are released while
            // Media Foundation is still up.
            Close();
            if (started) {
                MediaFoundation.MFShutdown();
            }
        }
    }

    private static readonly Guid IidMediaSource = new("279a808d-aec7-40c8-9c6b-a6b492c78a66");
    private static readonly Guid IidSourceReaderEx = new("7b981cf0-560e-4116-9875-b099895f23d7");
    private static readonly Guid DecoderCategory = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    private static readonly Guid ProcessorCategory = new("302ea3fc-aa5f-47f9-9f7a-c2188bb16302");
    private static readonly Guid FriendlyName = new("314ffbae-5b41-4c95-9c19-4e7d586face3");

    /// The subtypes a camera's mode must declare to be considered at all.
    private static readonly HashSet<string> Decodable = new(StringComparer.OrdinalIgnoreCase) {
        "NV12",
        "I420",
        "IYUV",
        "YV12",
        "YUY2",
        "UYVY",
        "MJPG",
        "RGB24",
        "RGB32",
    };

    /// <summary>
    /// Each COM object is stored under the lock as soon as it exists, so Close releases it when a
    /// later step throws and Stop can shut the source down while opening stalls.
    /// </summary>
    private unsafe Output Open(List<string> attempts) {
        // The source is released by Close whatever happens in the reading thread.
        var (source, displayName, openedId) = CreateSource();
        // Not under the lock: only the reading thread reads it, in Read.
        _openedId = openedId;
        lock (_lock) {
            _source = source;
        }

        // The reader does its own conversion and is asked for low latency.
        nint creation = 0;
        // Room for the two attributes set below.
        ComCall.Check(MediaFoundation.MFCreateAttributes(&creation, 2U), nameof(MediaFoundation.MFCreateAttributes));
        nint reader = 0;
        try {
            MediaFoundation.SetUInt32(creation, MediaFoundation.ReaderEnableAdvancedVideoProcessing, 1U);
            MediaFoundation.SetUInt32(creation, MediaFoundation.LowLatency, 1U);
            ComCall.Check(MediaFoundation.MFCreateSourceReaderFromMediaSource(source, creation, &reader), nameof(MediaFoundation.MFCreateSourceReaderFromMediaSource));
        } finally {
            ComCall.Release(creation);
        }
        lock (_lock) {
            _reader = reader;
        }

        // All streams off, the first video stream on.
        MediaFoundation.SetStreamSelection(reader, AllStreams, false);
        ComCall.Check(MediaFoundation.SetStreamSelection(reader, FirstVideoStream, true), "IMFSourceReader.SetStreamSelection");

        var modes = new List<(CameraFormat Format, uint Index)>();
        var formats = new List<string>();
        // The loop ends only on NoMoreTypes; any other failing HRESULT throws out of Open.
        for (uint i = 0; ; i++) {
            nint type = 0;
            int hr = MediaFoundation.GetNativeMediaType(reader, FirstVideoStream, i, &type);
            if (hr == NoMoreTypes) {
                break;
            }

            ComCall.Check(hr, "IMFSourceReader.GetNativeMediaType");
            try {
                // A type Describe rejects is not listed in Offered either.
                if (Describe(type) is not { } mode) {
                    continue;
                }

                formats.Add(Describe(mode));
                // A mode with another subtype is listed in Offered but never chosen.
                if (Decodable.Contains(mode.Subtype)) {
                    modes.Add((mode, i));
                }
            } finally {
                ComCall.Release(type);
            }
        }

        Offered = formats;
        var ordered = CameraFormats.CaptureOrder(modes.Select(mode => mode.Format));
        var choice = CameraFormats.Select(ordered, _options.Size, _options.Fps);
        if (choice == null) {
            throw new InvalidOperationException($"The camera offered no mode this can open ({string.Join(", ", formats)})");
        }

        // The mode asked for, then NV12, I420 and RGB32 out of it, each attempt recorded.
        var index = modes.First(mode => ReferenceEquals(mode.Format, choice.Format)).Index;
        nint native = 0;
        // Fetched again, since every enumerated type was released in the loop.
        ComCall.Check(MediaFoundation.GetNativeMediaType(reader, FirstVideoStream, index, &native), "IMFSourceReader.GetNativeMediaType");
        ulong frameSize = 0;
        ulong frameRate = 0;
        try {
            // The native size and rate are copied into each output type, so the reader is asked to
            // change the pixel format only.
            MediaFoundation.GetUInt64(native, MediaFoundation.FrameSize, &frameSize);
            MediaFoundation.GetUInt64(native, MediaFoundation.FrameRate, &frameRate);
            var accepted = SetNativeMediaType(reader, native);
            // Recorded before the Check, so a refused mode still appears in Attempts.
            attempts.Add($"{Describe(choice.Format)} as the camera's mode: {Result(accepted)}");
            ComCall.Check(accepted, "setting the camera's mode");
        } finally {
            ComCall.Release(native);
        }

        Output? output = null;
        // The first output the reader accepts wins; each refusal is recorded and the next one
        // tried.
        foreach (var (subtype, format, name) in Outputs) {
            nint type = 0;
            ComCall.Check(MediaFoundation.MFCreateMediaType(&type), "MFCreateMediaType");
            int accepted;
            try {
                MediaFoundation.SetGuid(type, MediaFoundation.MajorType, MediaFoundation.MediaTypeVideo);
                MediaFoundation.SetGuid(type, MediaFoundation.Subtype, subtype);
                MediaFoundation.SetUInt64(type, MediaFoundation.FrameSize, frameSize);
                MediaFoundation.SetUInt64(type, MediaFoundation.FrameRate, frameRate);
                accepted = MediaFoundation.SetCurrentMediaType(reader, FirstVideoStream, type);
            } finally {
                ComCall.Release(type);
            }

            attempts.Add($"{Describe(choice.Format)} into {name}: {Result(accepted)}");
            if (accepted >= 0) {
                // Width, height and stride are read back from the reader rather than assumed from
                // what was asked for.
                var current = CurrentOutput(reader, format);
                output = current;
                Opened = $"{displayName}: {Describe(choice.Format)} into {name} {current.Width}x{current.Height} (by {choice.Predicate}) through {Transforms(reader)}";
                break;
            }
        }

        if (output is not { } produced) {
            throw new InvalidOperationException("The reader gave none of NV12, I420 or RGB32");
        }

        // The camera control belongs to the source; the exposure priority is offered when its range can be read.
        var control = ComCall.Query(source, MediaFoundation.IAMCameraControl);
        var supportsExposurePriority = false;
        if (control != 0) {
            var min = 0;
            var max = 0;
            var step = 0;
            var @default = 0;
            var capabilities = 0;
            supportsExposurePriority = MediaFoundation.CameraControlGetRange(control, AutoExposurePriority, &min, &max, &step, &@default, &capabilities) >= 0;
        }
        lock (_lock) {
            _cameraControl = control;
            _exposurePrioritySupported = supportsExposurePriority;
        }

        _log($"camera: {Opened}; exposure priority {ExposurePriority?.ToString() ?? "not offered"}");
        return produced;
    }

    /// Finds the device: the one whose symbolic link is the identifier asked for, or the first one the system offers when none is asked for.
    ///
    /// A device asked for that is not enumerated is created from its symbolic link directly.
    private unsafe (nint Source, string Name, string Id) CreateSource() {
        nint attributes = 0;
        ComCall.Check(MediaFoundation.MFCreateAttributes(&attributes, 2U), nameof(MediaFoundation.MFCreateAttributes));
        nint* devices = null;
        uint count = 0;
        try {
            MediaFoundation.SetGuid(attributes, MediaFoundation.DevSourceType, MediaFoundation.DevSourceTypeVideoCapture);
            ComCall.Check(MediaFoundation.MFEnumDeviceSources(attributes, &devices, &count), nameof(MediaFoundation.MFEnumDeviceSources));

            // An empty identifier is taken as none asked for.
            var wanted = _options.DeviceId is { Length: > 0 } id ? id : null;
            for (var i = 0; i < count; i++) {
                var link = MediaFoundation.GetString(devices[i], MediaFoundation.DevSourceSymbolicLink);
                if (wanted == null || string.Equals(link, wanted, StringComparison.OrdinalIgnoreCase)) {
                    nint activated = 0;
                    ComCall.Check(MediaFoundation.ActivateObject(devices[i], IidMediaSource, &activated), "IMFActivate.ActivateObject");
                    return (activated, MediaFoundation.GetString(devices[i], MediaFoundation.DevSourceFriendlyName) ?? link ?? "camera", link);
                }
            }

            if (wanted == null) {
                throw new InvalidOperationException("No camera is connected");
            }

            // The named device was not enumerated: it is asked for by its symbolic link.
            MediaFoundation.SetString(attributes, MediaFoundation.DevSourceSymbolicLink, wanted);
            nint fallback = 0;
            // The same attributes are reused with the symbolic link added; the capacity of two
            // covers the source type and the link.
            ComCall.Check(MediaFoundation.MFCreateDeviceSource(attributes, &fallback), $"MFCreateDeviceSource({wanted})");
            return (fallback, wanted, wanted);
        } finally {
            // Every enumerated activation object is released and the array freed, the one that was
            // activated too; the source it produced is returned and owned by the caller.
            for (var i = 0; i < count; i++) {
                ComCall.Release(devices[i]);
            }

            if ((nuint)devices != 0) {
                MediaFoundation.CoTaskMemFree(devices);
            }

            ComCall.Release(attributes);
        }
    }

    /// What the reader now delivers: from the type it reports.
    private static unsafe Output CurrentOutput(nint reader, VideoFrameFormat format) {
        nint type = 0;
        ComCall.Check(MediaFoundation.GetCurrentMediaType(reader, FirstVideoStream, &type), "IMFSourceReader.GetCurrentMediaType");
        try {
            ulong size = 0;
            uint rawStride = 0;
            ComCall.Check(MediaFoundation.GetUInt64(type, MediaFoundation.FrameSize, &size), "MF_MT_FRAME_SIZE");
            var hr = MediaFoundation.GetUInt32(type, MediaFoundation.DefaultStride, &rawStride);
            // FrameSize packs the width in the high 32 bits and the height in the low, e.g.
            // 1280x720 is (1280 << 32) | 720. Without a default stride it is taken as width × 4
            // for BGRA (1280 → 5120) and as the width, the luma row, for the planar formats.
            var stride = hr >= 0 ? (int)rawStride : format == VideoFrameFormat.BGRA ? (int)(size >> 32) * 4 : (int)(size >> 32);
            return new(format, (int)(size >> 32), (int)(size & 0xFFFFFFFF), stride);
        } finally {
            ComCall.Release(type);
        }
    }

    private unsafe void Read(Action<VideoFrame> sink, Output output) {
        // Close clears _reader only after Read returns, so this copy stays valid for the whole
        // loop.
        var reader = _reader;
        while (!_stopping) {
            uint stream = 0;
            uint flags = 0;
            long timestamp = 0;
            nint sample = 0;
            var hr = MediaFoundation.ReadSample(reader, FirstVideoStream, &stream, &flags, &timestamp, &sample);
            // The QPC clock reading of this read, which stands in for the sample's time where that is missing or implausible.
            var receivedQpc = Stopwatch.GetTimestamp();
            try {
                // Checked after the read, because Stop may have shut the source down to end it;
                // the failure that causes is not reported as a lost camera.
                if (_stopping) {
                    break;
                }

                // Lost gets the device asked for or else the one opened; with no handler the loop
                // ends the same way.
                if (hr < 0 || (flags & ReaderError) != 0) {
                    _log($"camera: lost ({Result(hr)}, flags 0x{flags:X})");
                    if (Lost is { } lost) {
                        lost(_options.DeviceId ?? _openedId);
                        break;
                    }

                    break;
                }

                // The end of a test source and of a camera that was taken away look the same; either way the run ends.
                if ((flags & EndOfStream) != 0) {
                    _log("camera: the stream ended");
                    if (Lost is { } ended) {
                        ended(_options.DeviceId ?? _openedId);
                        break;
                    }

                    break;
                }

                // The format announced inside the stream replaces the one this is reading by.
                if ((flags & CurrentMediaTypeChanged) != 0) {
                    // The pixel format stays as negotiated; only the size and stride are read
                    // afresh.
                    output = CurrentOutput(reader, output.Format);
                }

                // A read can succeed without a sample, e.g. when it only reports flags.
                if (sample == 0) {
                    continue;
                }

                Deliver(sample, timestamp, receivedQpc, output, sink);
            } finally {
                // The sample is released on every path out of the iteration, the breaks included.
                ComCall.Release(sample);
            }
        }
    }

    /// One sample: its buffer locked, packed into a reused frame buffer and handed to the sink.
    private unsafe void Deliver(nint sample, long readerTimestamp, long receivedQpc, Output output, Action<VideoFrame> sink) {
        // QPC and the sample times are both in 100 ns units here; 50_000_000 of them is 5 s, so a
        // reader timestamp more than 5 s from the read is not trusted.
        var receivedTicks = QpcToTicks(receivedQpc);
        // The device reference time where the sample carries one, else the reader's timestamp when it is near the time of
        // the read, else the time of the read.
        ulong referenceTime = 0;
        long timestampHns;
        if (MediaFoundation.GetUInt64(sample, MediaFoundation.SampleDeviceReferenceSystemTime, &referenceTime) >= 0 && referenceTime != 0) {
            timestampHns = (long)referenceTime;
        } else if (Math.Abs(receivedTicks - readerTimestamp) < 50_000_000L) {
            timestampHns = readerTimestamp;
        } else {
            timestampHns = receivedTicks;
        }

        // A frame that cannot be read is counted as dropped, not logged.
        nint buffer = 0;
        // One contiguous buffer even when the sample carries several.
        if (MediaFoundation.ConvertToContiguousBuffer(sample, &buffer) < 0 || buffer == 0) {
            Interlocked.Increment(ref _dropped);
            return;
        }

        var (kind, width, height, rgbStride) = output;
        var packedOutputSize = CameraFramePacking.PackedSize(kind, width, height);
        // Three buffers in turn: frame n reuses frame n − 3's array, so the sink has to be done
        // with a frame's bytes before three more frames have arrived. The index starts at 1, so
        // the first frame goes to slot 1.
        var frameIndex = Interlocked.Increment(ref _frameIndex);
        var packed = _buffers[frameIndex % _buffers.Length];
        // A new size after a type change gets a new array for that slot only; the others are
        // replaced as their turn comes.
        if (packed.Length != packedOutputSize) {
            packed = _buffers[frameIndex % _buffers.Length] = new byte[packedOutputSize];
        }

        var buffer2 = ComCall.Query(buffer, MediaFoundation.IMF2DBuffer2);
        try {
            // The 2D lock where the buffer offers one, which reports the first scan line and its pitch.
            byte* planar = null;
            byte* top = null;
            int topStridePlanar = 0;
            uint capacity = 0;
            // Lock2DSize reports the start of the buffer and the first scan line separately; with
            // a negative pitch the first line lies past the start, and the offset between them
            // carries that.
            if (buffer2 != 0 && MediaFoundation.Lock2DSize(buffer2, &planar, &topStridePlanar, &top, &capacity) >= 0) {
                try {
                    // The span covers the buffer from its start, so rows reached through a
                    // negative pitch stay inside it.
                    var memory = new ReadOnlySpan<byte>(top, (int)capacity);
                    var offset = (int)(planar - top);
                    var lumaRows = CameraFramePacking.LumaRows(kind, capacity - offset, topStridePlanar, height);
                    CameraFramePacking.Pack(kind, memory, offset, topStridePlanar, lumaRows, width, height, packed);
                } finally {
                    MediaFoundation.Unlock2D(buffer2);
                }
            } else {
                byte* locked = null;
                uint stride = 0;
                uint length = 0;
                if (MediaFoundation.Lock(buffer, &locked, &stride, &length) < 0) {
                    Interlocked.Increment(ref _dropped);
                    return;
                }

                try {
                    var memory = new ReadOnlySpan<byte>(locked, (int)length);
                    // Bottom-up rows start at the last row in memory: at height 720 and stride
                    // −5120 the offset is 719 × 5120 = 3,681,280.
                    var offset = rgbStride < 0 ? (height - 1) * -rgbStride : 0;
                    var lumaRows = CameraFramePacking.LumaRows(kind, length, rgbStride, height);

                    // A negative stride means bottom-up rows: the first row is the last in memory.
                    CameraFramePacking.Pack(kind, memory, offset, rgbStride, lumaRows, width, height, packed);
                } finally {
                    MediaFoundation.Unlock(buffer);
                }
            }
        } catch (ArgumentOutOfRangeException) {
            Interlocked.Increment(ref _dropped);
            return;
        } finally {
            ComCall.Release(buffer2);
            ComCall.Release(buffer);
        }
        // A frame packed after Stop began is not handed on.
        if (_stopping) return;

        var previous = Interlocked.Exchange(ref _lastFrameTicks, timestampHns);
        // The first frame of a run leaves the interval as it was.
        if (previous != 0) Interlocked.Exchange(ref _lastIntervalTicks, timestampHns - previous);
        // The timestamp goes to the frame in microseconds: 100 ns units divided by 10.
        sink(new VideoFrame(width, height, kind, packed, timestampHns / 10, 0));
        Interlocked.Increment(ref _delivered);
        var sunk = QpcToTicks(Stopwatch.GetTimestamp());
        // Measured after the sink returns, so both times include the sink's own work; ticks
        // divided by 10,000 are milliseconds.
        _timing.Add((sunk - timestampHns) / 10_000.0, (sunk - receivedTicks) / 10_000.0);
    }

    /// <summary>
    /// The handles are taken and cleared under the lock and released outside it; the source is shut
    /// down before its last release.
    /// </summary>
    private void Close() {
        nint control;
        nint reader;
        nint source;
        lock (_lock) {
            control = _cameraControl;
            reader = _reader;
            source = _source;
            _cameraControl = 0;
            _exposurePrioritySupported = false;
            _reader = 0;
            _source = 0;
        }

        ComCall.Release(control);
        ComCall.Release(reader);
        if (source != 0) {
            MediaFoundation.ShutdownSource(source);
            ComCall.Release(source);
        }
    }

    /// <summary>
    /// In double, because qpc × 10,000,000 overflows a long once qpc passes about 9.2 × 10¹¹, which
    /// at a 10 MHz counter is about 25 hours of uptime.
    /// </summary>
    private static long QpcToTicks(long qpc) => (long)(qpc * 10_000_000.0 / Stopwatch.Frequency);

    /// An HRESULT for the attempts list: the code when it failed, "ok" otherwise.
    private static string Result(int hr) => hr < 0 ? $"0x{hr:X8}" : "ok";

    /// A native mode as a format, or `null` when it is not video or reports no sensible size or rate.
    private static unsafe CameraFormat? Describe(nint type) {
        Guid major = default;
        Guid subtype = default;
        ulong size = 0;
        ulong rate = 0;
        if (MediaFoundation.GetGuid(type, MediaFoundation.MajorType, &major) < 0 || major != MediaFoundation.MediaTypeVideo) {
            return null;
        }

        if (MediaFoundation.GetGuid(type, MediaFoundation.Subtype, &subtype) < 0
            || MediaFoundation.GetUInt64(type, MediaFoundation.FrameSize, &size) < 0
            || MediaFoundation.GetUInt64(type, MediaFoundation.FrameRate, &rate) < 0) {
            return null;
        }

        var width = (int)(size >> 32);
        var height = (int)(size & 0xFFFFFFFF);
        // FrameRate packs the numerator high and the denominator low: 30000/1001 is 29.97 fps.
        double numerator = rate >> 32;
        double denominator = rate & 0xFFFFFFFF;
        if (width <= 0 || height <= 0 || denominator <= 0) {
            return null;
        }

        var fps = numerator / denominator;
        return new(new(width, height), fps, fps, MediaFoundation.SubtypeName(subtype));
    }

    private static string Describe(CameraFormat format) => $"{format.Dimensions.Width}x{format.Dimensions.Height}@{format.MaximumFps:0.##} {format.Subtype}";

    /// The formats the reader is asked to produce, in this order; opening fails when it produces none of them.
    private static readonly (Guid Subtype, VideoFrameFormat Format, string Name)[] Outputs = [
        (MediaFoundation.Nv12, VideoFrameFormat.NV12, "NV12"),
        (MediaFoundation.I420, VideoFrameFormat.I420, "I420"),
        (MediaFoundation.Rgb32, VideoFrameFormat.BGRA, "RGB32"),
    ];

    private readonly record struct Output(VideoFrameFormat Format, int Width, int Height, int DefaultStride);

    private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(15);

    private readonly byte[][] _buffers = [[], [], []];

    /// The last 900 frames' times from capture to the sink and from the read to the sink.
    private readonly CaptureTiming _timing = new();

    private sealed class CaptureTiming {
        /// <summary>
        /// A ring of the last 900 frames; the slot wraps by the running count.
        /// </summary>
        private const int Capacity = 900;
        private readonly Lock _lock = new();
        private readonly double[] _latency = new double[Capacity];
        private readonly double[] _work = new double[Capacity];
        private long _count;

        public void Add(double captureToSinkMs, double workMs) {
            lock (_lock) {
                var slot = (int)(_count % Capacity);
                _latency[slot] = captureToSinkMs;
                _work[slot] = workMs;
                _count++;
            }
        }

        public CameraTiming Read() {
            double[] latency;
            double[] work;
            lock (_lock) {
                var count = (int)Math.Min(_count, Capacity);
                // After wrapping the copies are not in time order, which the percentiles do not
                // need; they are sorted outside the lock.
                latency = _latency[..count];
                work = _work[..count];
            }

            return new(
                latency.Length,
                Percentile(latency, 0.5),
                Percentile(latency, 0.95),
                Percentile(work, 0.5),
                Percentile(work, 0.95),
                work.Length == 0 ? 0 : Math.Round(work.Max(), 3)
            );
        }

        private static double Percentile(double[] values, double fraction) {
            if (values.Length == 0) {
                return 0;
            }

            var sorted = values.Order().ToArray();
            // Nearest rank by rounding: with 900 values the 95th percentile is the value at
            // round(0.95 × 899) = 854.
            return Math.Round(sorted[(int)Math.Round(fraction * (sorted.Length - 1))], 3);
        }
    }
}
