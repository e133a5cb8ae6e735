using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Media.Screen;
using WinRT.Interop;

namespace Taltenor.Media.Effects;

/// <summary>Turns each camera frame into what the others should see.</summary>
public sealed partial class CameraEffectProcessor : ICameraEffectProcessor, IVideoProcessor, IDisposable {
    const int MaximumHeldFrames = 30;

    /// <summary>Numbers each processor in the log, to tell overlapping instances apart.</summary>
    static int s_next;
    /// <summary>
    /// The increment is atomic, so processors created on different threads still get distinct
    /// numbers.
    /// </summary>
    readonly int _id = Interlocked.Increment(ref s_next);
    readonly long _born = Stopwatch.GetTimestamp();
    readonly Action<string> _log;
    readonly bool _allowDirectML;
    readonly CameraEffectSettings _settings = new();
    /// <summary>Keeps <see cref="Dispose"/> from running while a frame is drawn.</summary>
    readonly Lock _frameLock = new();
    readonly FaceFraming _framing = new();
    readonly FrameStats _stats = new();
    CameraEffectPipeline? _pipeline;
    FaceFinder? _faces;
    /// <summary>The model loads off the first frame's thread.</summary>
    Task<PersonSegmenter?>? _segmenter;
    /// <summary>When <see cref="_segmenter"/> was asked for, for waiting a while before giving up.</summary>
    long _segmenterAsked;
    bool _segmenterLogged;
    /// <summary>Frames held back while the descriptor is being made.</summary>
    int _held;
    /// <summary>Frames that could not be processed.</summary>
    int _failures;
    /// <summary>When a failure was last written to the log.</summary>
    long _lastFailureLog;
    /// <summary>After <see cref="Dispose"/> nothing may touch the unmanaged work.</summary>
    bool _disposed;
    bool _loggedAfterDispose;

    /// <summary>
    /// How long a frame waits for the model.
    /// </summary>
    /// <remarks>
    /// Long enough to let the model load; short enough to pass an explicit failure to the
    /// composite, which then draws nothing and reports the missing model rather than
    /// repeating the same frame for as long as the call lasts.
    /// </remarks>
    static readonly TimeSpan ModelWait = TimeSpan.FromSeconds(5);

    /// <summary>The picture is being fetched; <see cref="Loaded"/> asks again every frame.</summary>
    static readonly object PendingPicture = new();

    /// <summary>
    /// Turns what the camera settings store into what the composite draws.
    /// </summary>
    /// <remarks>
    /// A loaded picture is drawn as it is; one still on its way gives
    /// <see cref="PendingPicture"/>; anything else gives nothing.
    /// </remarks>
    static object? Loaded(object? stored) {
        // Arm order matters: a handle that already has its image is drawn even if it is also
        // marked pending.
        return stored switch {
            PictureHandle {Image: {} image} => image,
            PictureHandle {IsPending: true} => PendingPicture,
            Screen.WatermarkImage image => image,
            _ => null
        };
    }

    /// <summary>
    /// What the model is doing, reported to the log.
    /// </summary>
    /// <remarks>
    /// A status rather than a nullable model: "still loading" and "missing" are different
    /// situations the log message should tell apart, and the hold for the one is not the
    /// hold for the other.
    /// </remarks>
    abstract record SegmenterStatus;

    /// <summary>
    /// The model is loaded and the frame is drawn.
    /// </summary>
    sealed record SegmenterReady(PersonSegmenter Segmenter) : SegmenterStatus;

    /// <summary>
    /// The model is being loaded and still has time for the wait.
    /// </summary>
    sealed record SegmenterLoading : SegmenterStatus;

    /// <summary>
    /// There is no model, for now or for good: the wait has passed or loading failed.
    /// </summary>
    sealed record SegmenterMissing : SegmenterStatus;

    /// <summary>Creates a processor; <paramref name="allowDirectML"/> lets the model run through DirectML.</summary>
    public CameraEffectProcessor(Action<string> log, bool allowDirectML = true) {
        _log = log;
        _allowDirectML = allowDirectML;
    }

    public void Update(CameraEffectsPreferences effects) {
        _settings.Update(effects);
        _log($"camera effects #{_id}: {Describe(effects)}");
    }

    public void SetBackgroundImage(object? image) {
        // An image from the library arrives as its naming rather than as a handle and is
        // resolved here; a handle is provided directly.
        object? resolved = image is BackgroundLibrary.ImageSource source ? BackgroundPictures.Resolve(source) : image;
        _settings.SetBackgroundImage(resolved);
    }

    /// <summary>
    /// Draws one frame; <c>null</c> holds it back.
    /// </summary>
    public VideoFrame? Process(VideoFrame frame) {
        // This takes the same lock as Dispose, so the pipeline can't be released mid-frame. After
        // Dispose, every frame is held back, and only the first one is logged.
        using var held = _frameLock.EnterScope();
        if (_disposed) {
            if (!_loggedAfterDispose) {
                _loggedAfterDispose = true;
                _log($"camera effects #{_id}: a frame arrived after the processor was replaced; held back");
            }
            return null;
        }
        var plan = _settings.PlanFrame(Loaded);
        var started = Stopwatch.GetTimestamp();

        try {
            var drawn = Draw(frame, plan);

            // Only frames that were actually changed are timed. A held frame (null) and a
            // pass-through (the same reference) would drag the median toward zero.
            if (drawn is not null && !ReferenceEquals(drawn, frame)) {
                _stats.Add(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }

            // Result is only read once the task has completed successfully, so fetching the
            // provider never blocks or throws on a frame. Held frames still reach this line, so
            // the ten-second report also runs while frames are held.
            _stats.MaybeLog(_log, _id, _pipeline?.Adapter, _segmenter?.IsCompletedSuccessfully == true ? _segmenter.Result?.Provider : null, _faces?.Stats);

            return drawn;
        } catch (Exception error) {
            return Failed(frame, error);
        }
    }

    /// <summary>
    /// Where the model is, starting it the first time the frame asks.
    /// </summary>
    /// <remarks>
    /// The answer every later frame acts on. A model that has not appeared within
    /// <see cref="ModelWait"/> is reported as missing rather than held for longer.
    /// </remarks>
    SegmenterStatus SegmenterState() {
        if (_segmenter is null) {
            // Loading runs on a pool thread so the frame thread isn't blocked. The wait is counted
            // from this request.
            _segmenter = Task.Run(() => PersonSegmenter.Create(_log, _allowDirectML));
            _segmenterAsked = Stopwatch.GetTimestamp();

            _log($"camera effects #{_id}: loading the segmenter");
        }

        if (!_segmenter.IsCompleted) {
            // A model past ModelWait is reported missing, but its task keeps running. A later
            // frame that finds it finished gets SegmenterReady, and nothing is logged for the
            // timeout itself.
            return Stopwatch.GetElapsedTime(_segmenterAsked) < ModelWait ? new SegmenterLoading() : new SegmenterMissing();
        }

        // Result is read only after IsCompletedSuccessfully, so a faulted load never rethrows
        // here. A load that ends in null counts as missing, just like a fault.
        if (_segmenter.IsCompletedSuccessfully && _segmenter.Result is { } model) {
            return new SegmenterReady(model);
        }

        if (!_segmenterLogged) {
            _segmenterLogged = true;
            _log($"camera effects #{_id}: no segmenter; the background is not drawn");
        }

        return new SegmenterMissing();
    }

    /// <summary>
    /// The frame goes unchanged while a descriptor is being made.
    /// </summary>
    /// <remarks>
    /// Bounded: the descriptor is loaded on a pool thread, and a call whose detection fails
    /// outright must not hold each frame for as long as it lasts. Past the bound the frame
    /// goes through unchanged.
    /// </remarks>
    VideoFrame? Hold(VideoFrame frame) {
        _held++;
        // The first 30 holds return null; from the 31st on, the frame passes through unchanged.
        return _held <= MaximumHeldFrames ? null : frame;
    }

    /// <summary>
    /// A frame that could not be processed.
    /// </summary>
    /// <remarks>
    /// A fault held by the <see cref="_pipeline"/> would keep every frame after it failing the
    /// same way for the rest of the call, so the faulty graph is dropped and the next frame
    /// makes a fresh one — and gives up, returning the frame unchanged, after the bound.
    /// One line per failure would drown the log; the first and then every ten seconds say the
    /// pipeline is being remade.
    /// </remarks>
    VideoFrame? Failed(VideoFrame frame, Exception error) {
        _failures++;

        // The first failure always logs. Later ones log only when more than ten seconds have
        // passed since the last line, so failures at 0 s, 3 s and 11 s are logged at 0 s and 11 s.
        if (_failures == 1 || Stopwatch.GetElapsedTime(_lastFailureLog) > TimeSpan.FromSeconds(10)) {
            _lastFailureLog = Stopwatch.GetTimestamp();
            _log($"camera effects #{_id}: a frame failed ({error.GetType().Name}: {error.Message}); the pipeline is made again");
        }

        try {
            _pipeline?.Dispose();
        } catch (Exception) {
            // The graph may be the reason the frame failed; the next one is made fresh.
        }

        _pipeline = null;

        // Failures 1 to 30 hold their frame back; from the 31st on, the failing frame is sent as
        // it came.
        return _failures <= MaximumHeldFrames ? null : frame;
    }

    static string Describe(CameraEffectsPreferences effects) {
        var background = effects.Background switch {
            BackgroundEffect.Blur => "blur",
            BackgroundEffect.Image {Source: var source} when BackgroundLibrary.IsPreset(source) || source is "custom" or "workspace" => "image " + source,
            BackgroundEffect.Image => "image",
            _ => "none"
        };

        return $"background {background}, filter {effects.Filter.RawValue()}, framing {(effects.AutoFaceFraming ? "on" : "off")}";
    }

    public void Dispose() {
        // This waits for any frame being drawn to finish before the native objects are released.
        using var held = _frameLock.EnterScope();
        if (_disposed) {
            return;
        }

        _disposed = true;

        _pipeline?.Dispose();
        _pipeline = null;
        _faces?.Dispose();
        _faces = null;

        // The model task outlives the processor, which Dispose does not wait for; a descriptor
        // made after Dispose would sit in a native heap for the rest of the run.
        _segmenter?.ContinueWith(t => {
            if (t.IsCompletedSuccessfully) {
                t.Result?.Dispose();
            }
        }, TaskScheduler.Default);
    }

    sealed class FrameStats {
        readonly List<double> _frames = new(320);
        readonly List<double> _model = new(320);
        long _since = Stopwatch.GetTimestamp();
        TimeSpan _cpuSince = ProcessorTime();

        /// <summary>
        /// The CPU time this process has used.
        /// </summary>
        /// <remarks>
        /// Not the wall clock a frame takes, which is what the frame numbers are built from:
        /// every thread of the process counts, the model graph's pool threads included.
        /// </remarks>
        static TimeSpan ProcessorTime() {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.TotalProcessorTime;
        }

        public void Add(double milliseconds) => _frames.Add(milliseconds);

        /// <summary>
        /// One frame's person-mask, timed where the model is given it.
        /// </summary>
        public void AddModel(double milliseconds) => _model.Add(milliseconds);

        /// <summary>Writes one line every ten seconds: how long frames took and how busy the machine is.</summary>
        public void MaybeLog(Action<string> log, int id, string? adapter, string? provider, (long Probes, double MilliSeconds)? faces) {
            // A frame's duration alone may look fine while the machine works at full speed,
            // so the process's share of the machine is reported as well.
            var elapsed = Stopwatch.GetElapsedTime(_since);

            // Nothing is cleared before ten seconds have passed, so samples keep piling up into
            // one report.
            if (elapsed < TimeSpan.FromSeconds(10)) {
                return;
            }

            if (_frames.Count > 0) {
                var cpuNow = ProcessorTime();
                // This is the process's CPU time as a share of all cores. For example, 20,000 ms
                // of CPU over 10,000 ms on 8 processors gives 2 / 8 × 100 = 25 %.
                var cpu = (cpuNow - _cpuSince).TotalMilliseconds / elapsed.TotalMilliseconds
                    / Environment.ProcessorCount * 100;

                _frames.Sort();
                _model.Sort();

                var model = _model.Count > 0
                    ? $", model median {_model[_model.Count / 2]:F1} ms p95 {_model[(int)(_model.Count * 0.95)]:F1} ms on {provider}"
                    : "";

                // The detector's cost is reported alongside the drawing.
                var faceTime = faces is {Probes: > 0} f ? $", face detections {f.Probes} mean {f.MilliSeconds:F1} ms" : "";

                log($"camera effects #{id}: {_frames.Count} frames drawn in {elapsed.TotalSeconds:F0} s, "
                    + $"median {_frames[_frames.Count / 2]:F1} ms p95 {_frames[(int)(_frames.Count * 0.95)]:F1} ms "
                    + $"max {_frames[^1]:F1} ms{model}{faceTime}; app processor {cpu:F1} % of the machine; {adapter}");

                _cpuSince = cpuNow;
            }

            // A window with no drawn frames still restarts the clock and throws away any model
            // samples it gathered.
            _frames.Clear();
            _model.Clear();
            _since = Stopwatch.GetTimestamp();
        }
    }
}
