using System;
using System.Diagnostics;
using Taltenor.Core.Effects;
using Taltenor.Core.CallKitCore.LiveKit;
using Windows.Media.FaceAnalysis;
using Windows.Graphics.Imaging;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace Taltenor.Media.Effects;

/// <summary>
/// Finds the speaker's face in the frames the camera is already sending.
/// Windows' own face detector does the finding. Each look works on one
/// grayscale copy of the frame, at half its width and height.
/// </summary>
/// <remarks>
/// One detection runs at a time, on the thread pool. Frames that arrive
/// while it works, or sooner than the detection interval after the last
/// look began, are not looked at.
///
/// The detector is created lazily, the first time a look is wanted. Where
/// Windows has none, or it would not start, no face is ever found.
/// </remarks>
internal sealed class FaceFinder : IDisposable
{
    private readonly object _lock = new();
    private readonly Action<string> _log;
    private FaceDetector?   _detector;
    private Task?           _creating;
    private bool            _busy;
    private bool            _failed;
    private bool            _disposed;
    private long            _lastStart;
    private (FrameRect? Face, bool Ready) _result;
    private long            _detections;
    private double          _totalMilliseconds;
    private byte[]          _luma = [];

    public FaceFinder(Action<string> log) => _log = log;

    /// <summary>
    /// What the detection cost: looks made, and the mean time of one of
    /// them, detector warm-up excepted.
    /// </summary>
    public (long Count, double MeanMilliseconds) Stats
    {
        get { lock (_lock) return (_detections, _detections == 0 ? 0 : _totalMilliseconds / _detections); }
    }

    /// <summary>
    /// Hands over a finished look's fit, once: whether one was found, and
    /// where. Until the next look is done (nothing, then); before any look
    /// has been made (nothing, then).
    /// </summary>
    public bool TryTake(out FrameRect? face)
    {
        lock (_lock)
        {
            face = _result.Face;
            if (!_result.Ready) return false;
            _result = (null, false);
            return true;
        }
    }

    /// <summary>
    /// Gives the camera's picture to have its face looked for, at half its
    /// width and height, when no look is under way and the last one began
    /// at least the detection interval ago.
    /// </summary>
    public void Offer(VideoFrame frame)
    {
        // Only these two start with a w × h plane of 8-bit luma, the only bytes read below.
        if (frame.Format is not (VideoFrameFormat.NV12 or VideoFrameFormat.I420)) return;

        bool start;
        lock (_lock)
        {
            // _lastStart begins at 0, so the first offer always passes the interval test.
            start = !(_disposed || _failed || _busy)
                    && Stopwatch.GetElapsedTime(_lastStart) >= FaceFraming.DetectionInterval;
            if (!start) return;

            if (_detector is null)
            {
                // The first wanted look only starts creating the detector, once, and this frame is
                // skipped. _lastStart is left alone, so the next frame tries again.
                _creating ??= CreateAsync();
                return;
            }

            // Claimed under the lock, so only one detection runs at a time.
            _busy = true;
            _lastStart = Stopwatch.GetTimestamp();
        }

        // Half the picture across and down: each pixel the mean of a
        // two-by-two block of the frame's first bytes per row.
        int width  = frame.Width / 2, height = frame.Height / 2;
        int side   = height;
        int fit  = width;
        if (_luma.Length != fit * side) _luma = new byte[fit * side];
        ReadOnlySpan<byte> data = frame.Data.Span;
        // The luma rows are taken as packed, exactly frame.Width bytes apart.
        int stride = frame.Width;
        for (int y = 0; y < side; y++)
        {
            int above = 2 * y * stride;
            int below = above + stride;
            for (int x = 0; x < fit; x++)
            {
                int first = 2 * x;
                // The +2 rounds the mean of four to nearest: 10 + 11 + 12 + 12 = 45, and (45 + 2)
                // >> 2 = 11.
                _luma[y * fit + x] = (byte)(
                    data[above + first] + data[above + first + 1]
                    + data[below + first] + data[below + first + 1] + 2 >> 2);
            }
        }

        var copy = _luma.ToArray();                    // the worker's, not reused here
        Task.Run(() => DetectAsync(copy, fit, side));
    }

    private async Task CreateAsync()
    {
        try
        {
            if (!FaceDetector.IsSupported)
            {
                _log("camera effects: Windows has no face detector here; face framing stays still");
                lock (_lock) _failed = true;
                return;
            }
            var detector = await FaceDetector.CreateAsync();
            lock (_lock)
            {
                // A detector that arrives after Dispose is dropped and never stored.
                if (_disposed) return;
                _detector = detector;
            }
            _log("camera effects: face detector ready");
        }
        catch (Exception error)
        {
            _log($"camera effects: the face detector would not start ({error.GetType().Name}: {error.Message})");
            lock (_lock) _failed = true;
        }
    }

    private async Task DetectAsync(byte[] luma, int width, int height)
    {
        FrameRect? face = null;
        long started = Stopwatch.GetTimestamp();
        try
        {
            using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(luma.AsBuffer(), BitmapPixelFormat.Gray8, width, height);
            FaceDetector? detector;
            lock (_lock) detector = _detector;
            if (detector is null) return;              // disposed while the bitmap was copied
            var found = await detector.DetectFacesAsync(bitmap);
            face = FaceFraming.Largest(found.Select(found =>
            {
                BitmapBounds box = found.FaceBox;
                // Fractions of the half-size picture, so they hold unchanged for the full frame.
                return new FrameRect((double)box.X / width, (double)box.Y / height,
                                     (double)box.Width / width, (double)box.Height / height);
            }));
        }
        catch (Exception error)
        {
            _log($"camera effects: a face detection failed ({error.GetType().Name}: {error.Message})");
        }
        finally
        {
            // Every outcome, failure or early return included, marks a look done: TryTake then
            // gives true with a null face. Failures count in Stats too.
            lock (_lock)
            {
                _busy = false;
                _result = (face, true);
                _detections++;
                _totalMilliseconds += Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            // A detection already under way still finishes and sets its result.
            _detector = null;
        }
    }
}
