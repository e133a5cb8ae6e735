using System;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using Microsoft.UI.Composition;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Sharing;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering;

/// <summary>
/// One video tile: a visual in the stage's visual tree, painted by its video compositor.
/// </summary>
public sealed class VideoBubble : IVideoRenderer, IDisposable
{
    readonly VideoCompositor _compositor;
    readonly ContainerVisual _root;
    readonly SpriteVisual? _placeholder;
    readonly SpriteVisual _video;
    readonly CompositionEllipseGeometry? _circle;
    readonly CompositionRoundedRectangleGeometry? _box;
    VideoLayoutMode _mode;
    readonly bool _dropsServerPlaceholders;
    CompositionDrawingSurface? _surface;
    nint _surfaceInterop;
    /// <summary>
    /// Pixel width sits in the high 32 bits and height in the low, so one Interlocked read always
    /// gives a matching pair. For example, 640x360 packs to 0x00000280_00000168.
    /// </summary>
    long _surfaceSize;
    double _width;
    double _height;
    volatile bool _laidOut;
    /// <summary>
    /// The last frame's size, packed like _surfaceSize. 0 means no frame has arrived yet, and
    /// VideoSize then returns null.
    /// </summary>
    long _videoSize;
    /// <summary>
    /// 1 while a Fit re-placement is queued on the UI thread, so back-to-back size changes share
    /// one hop.
    /// </summary>
    int _placeQueued;
    Pending? _pending;
    Pending? _lastDrawn;
    /// <summary>
    /// 0 until a frame is drawn. DeviceLost resets it so the next draw reveals the tile again.
    /// </summary>
    int _firstFrameShown;
    volatile bool _disposed;

    internal VideoBubble(
        VideoCompositor compositor, string name, bool mirrored, bool showsPlaceholder,
        VideoShape shape = VideoShape.Circle, VideoLayoutMode mode = VideoLayoutMode.Fill,
        bool dropsServerPlaceholders = false)
    {
        _compositor = compositor;
        Name = name;
        Mirrored = mirrored;
        Shape = shape;
        _mode = mode;
        _dropsServerPlaceholders = dropsServerPlaceholders;
        Compositor host = compositor.Compositor;
        _root = host.CreateContainerVisual();
        _video = host.CreateSpriteVisual();
        if (showsPlaceholder)
        {
            // A disc behind the video: until the first frame the tile shows the Design System's
            // placeholder colour instead of a hole in the page.
            _placeholder = host.CreateSpriteVisual();
            _placeholder.Brush = host.CreateColorBrush(Windows.UI.Color.FromArgb(255, 29, 34, 43));
            _root.Children.InsertAtTop(_placeholder);
        }
        else
        {
            // Without a placeholder the video stays hidden until Drawn shows the first frame, so
            // the empty surface is not seen.
            _video.IsVisible = false;
        }

        // Inserted after the placeholder, so the video sits above it.
        _root.Children.InsertAtTop(_video);
        if (shape == VideoShape.Circle)
        {
            _circle = host.CreateEllipseGeometry();
            _root.Clip = host.CreateGeometricClip(_circle);
        }
        else
        {
            _box = host.CreateRoundedRectangleGeometry();
            _root.Clip = host.CreateGeometricClip(_box);
        }
    }

    public string Name { get; }

    public bool Mirrored { get; }

    public VideoShape Shape { get; }

    /// <summary>The display's layout; once the tile is laid out, a change places the video
    /// again at once.</summary>
    public VideoLayoutMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            // Before the first layout there is no size to place against. LayoutBox places the
            // video then.
            if (_laidOut) PlaceVideo(resizeSurface: true);
        }
    }

    /// <summary>The visual the display inserts into the stage tree.</summary>
    public Visual Visual => _root;

    /// <summary>The bubble's own adaptive-stream request, overriding the pixels its size implies.</summary>
    public VideoDimensions? RequestOverride { get; set; }

    /// <summary>The frame size the tile is shaped for until the first frame arrives.</summary>
    public VideoDimensions? ExpectedSize { get; set; }

    /// <summary>Fires at arrival, on whatever thread delivered the frame.</summary>
    public Action<VideoFrame, long>? FrameArrived { get; set; }

    /// <summary>Fires on the UI thread when a tile without a placeholder shows its first frame.</summary>
    public Action? FirstFrameShown { get; set; }

    /// <summary>Fires after a frame is drawn, with the time the pass spent on it.</summary>
    public Action<VideoFrame, long, TimeSpan>? FrameDrawn { get; set; }

    /// <summary>The surface's ICompositionDrawingSurfaceInterop pointer. Volatile: a draw that read it while Dispose released it would present a pointer this side freed.</summary>
    internal IntPtr SurfaceInterop => System.Threading.Volatile.Read(ref _surfaceInterop);

    /// <summary>The surface's current pixel size.</summary>
    internal (int Width, int Height) SurfaceSize
    {
        get
        {
            long packed = Interlocked.Read(ref _surfaceSize);
            return ((int)(packed >> 32), (int)(packed & 0xffffffff));
        }
    }

    public void Layout(Vector2 offset, double diameter, double rasterScale) =>
        LayoutBox(offset, new Vector2((float)diameter, (float)diameter), rasterScale);

    /// <summary>Positions and sizes the tile, its clip, and the video inside it.</summary>
    public void LayoutBox(Vector2 offset, Vector2 size, double rasterScale, float cornerRadius = 0f,
                          bool resizeSurface = true)
    {
        _width = size.X;
        _height = size.Y;
        _scale = rasterScale;
        _root.Offset = new Vector3(offset, 0);
        _root.Size = size;
        if (_placeholder != null) _placeholder.Size = size;
        if (_circle != null)
        {
            _circle.Center = size / 2f;
            _circle.Radius = size / 2f;
        }

        if (_box != null)
        {
            _box.Size = size;
            _box.CornerRadius = new Vector2(cornerRadius, cornerRadius);
        }

        PlaceVideo(resizeSurface);
        // Set only after placing, so the Mode setter and Fit re-placements run only once a tile
        // size exists.
        _laidOut = true;
    }

    void PlaceVideo(bool resizeSurface)
    {
        CGSize tile = new(_width, _height);
        // Before any frame, ExpectedSize shapes the rect. With neither set, VideoRect gets null.
        CGRect rect = ShareVideo.VideoRect(tile, VideoSize ?? ExpectedSize, _mode);
        _video.Offset = new Vector3((float)rect.X, (float)rect.Y, 0f);
        _video.Size = new Vector2((float)rect.Width, (float)rect.Height);
        // Rounded up and never below 1, so the surface always has at least one pixel. For example,
        // a 100.5-wide rect at scale 1.5 gives ceil(150.75) = 151.
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(rect.Width * _scale));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(rect.Height * _scale));
        // The height goes through uint so a sign bit cannot spill into the width half.
        long packedSize = ((long)pixelWidth << 32) | (uint)pixelHeight;
        if (_surface == null)
        {
            // Sized to the visual's pixels, premultiplied, and drawn with a Fill stretch.
            _surface = _compositor.Graphics.CreateDrawingSurface2(
                new Windows.Graphics.SizeInt32 { Width = pixelWidth, Height = pixelHeight },
                Microsoft.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                Microsoft.Graphics.DirectX.DirectXAlphaMode.Premultiplied);
            CompositionSurfaceBrush brush = _compositor.Compositor.CreateSurfaceBrush(_surface);
            brush.Stretch = CompositionStretch.Fill;
            _video.Brush = brush;
            // The interop pointer is published before the first draw can need it.
            Volatile.Write(ref _surfaceInterop,
                ComCall.Native(_surface, Iid.ICompositionDrawingSurfaceInterop, "CompositionDrawingSurface"));
            // Seeds the size the draw reads for its viewport.
            Interlocked.Exchange(ref _surfaceSize, packedSize);
        }
        else if (resizeSurface && packedSize != Interlocked.Read(ref _surfaceSize))
        {
            // Resized under the draw lock, so a draw never sees the surface and _surfaceSize
            // disagree.
            using (_compositor.DrawLock.EnterScope())
            {
                _surface.Resize(new Windows.Graphics.SizeInt32 { Width = pixelWidth, Height = pixelHeight });
                Interlocked.Exchange(ref _surfaceSize, packedSize);
            }

            // The resized surface holds nothing: replay the last drawn frame at the new size,
            // unless a newer frame is already pending.
            Pending? replay = Volatile.Read(ref _lastDrawn);
            // Compared against null: a frame Render queued meanwhile wins over the replay.
            if (replay != null && Interlocked.CompareExchange(ref _pending, replay, null) == null)
            {
                _compositor.Schedule();
            }
        }
        // Otherwise the previous frame stays where it is and the stretch scales it until the
        // next frame arrives.
    }

    volatile bool _visible = true;
    double _scale = 1d;

    /// <summary>Whether the tile is shown.</summary>
    public bool IsVisible
    {
        get => _visible;
        set
        {
            _visible = value;
            _root.IsVisible = value;
        }
    }

    long _placeholdersDropped;

    /// <summary>Frames dropped as the server's placeholder for a camera that is off. Counted on their own, never as drops.</summary>
    public long PlaceholdersDropped => Interlocked.Read(ref _placeholdersDropped);

    public bool IsAdaptiveStreamEnabled => _laidOut && _visible;

    public VideoDimensions AdaptiveStreamSize =>
        RequestOverride ?? AdaptiveStream.RendererSize(_width, _height, VideoSize, _mode, _scale);

    /// <summary>The frame on screen right now.</summary>
    public VideoFrame? LastDrawnFrame => Volatile.Read(ref _lastDrawn)?.Frame;

    public VideoDimensions? VideoSize
    {
        get
        {
            long packed = Interlocked.Read(ref _videoSize);
            return packed == 0 ? null : new VideoDimensions((int)(packed >> 32), (int)(packed & 0xffffffff));
        }
    }

    public void Render(VideoFrame frame)
    {
        if (_disposed) return;
        // Dropped before any counting or size tracking, so these frames never reshape the tile or
        // count as received.
        if (_dropsServerPlaceholders && ShareVideo.IsServerPlaceholder(frame.Width, frame.Height))
        {
            Interlocked.Increment(ref _placeholdersDropped);
            return;
        }
        long arrived = Stopwatch.GetTimestamp();
        Interlocked.Increment(ref _received);
        long packedSize = ((long)frame.Width << 32) | (uint)frame.Height;
        long previousSize = Interlocked.Exchange(ref _videoSize, packedSize);
        // Only the first size change since the last hop queues another.
        if (_mode == VideoLayoutMode.Fit && previousSize != packedSize &&
            Interlocked.Exchange(ref _placeQueued, 1) == 0)
        {
            // In Fit the shape tracks the incoming frame: hop to the UI thread, coalesced
            // across back-to-back size changes, because the tile's visuals are owned there.
            _compositor.OnUiThread(() =>
            {
                // Cleared before placing, so a size change that arrives during PlaceVideo queues a
                // fresh hop instead of being lost.
                Volatile.Write(ref _placeQueued, 0);
                // By the time this runs the bubble may be disposed or not yet laid out.
                if (_disposed || !_laidOut) return;
                PlaceVideo(resizeSurface: true);
            });
        }
        FrameArrived?.Invoke(frame, arrived);
        // Only the newest frame is kept. An undrawn frame it displaces is counted as replaced and
        // never drawn.
        Pending? replaced = Interlocked.Exchange(ref _pending, new Pending(frame, arrived));
        if (replaced != null) Interlocked.Increment(ref _replaced);
        _compositor.Schedule();
    }

    internal bool TakePending(out Pending pending)
    {
        pending = Interlocked.Exchange(ref _pending, null)!;
        return pending != null;
    }

    /// <summary>Puts a taken frame back, unless a newer one arrived meanwhile.</summary>
    internal void Requeue(Pending pending)
    {
        // CompareExchange against null: a newer frame already pending is kept and this one is
        // dropped.
        Interlocked.CompareExchange(ref _pending, pending, null);
    }

    long _drawn;

    internal void Drawn(Pending pending, TimeSpan took)
    {
        // Kept so a surface resize can replay it at the new size.
        Volatile.Write(ref _lastDrawn, pending);
        Interlocked.Increment(ref _drawn);
        Interlocked.Add(ref _drawTicks, took.Ticks);
        FrameDrawn?.Invoke(pending.Frame, pending.ArrivedTicks, took);
        // The reveal fires once per first frame. It fires again only after DeviceLost resets the
        // flag.
        if (_placeholder == null && Interlocked.Exchange(ref _firstFrameShown, 1) == 0)
        {
            // The first frame reveals a tile that has no placeholder.
            _compositor.OnUiThread(() =>
            {
                if (_disposed) return;
                _video.IsVisible = true;
                FirstFrameShown?.Invoke();
            });
        }
    }

    long _failures;

    internal long Failed(Exception error) => Interlocked.Increment(ref _failures);

    /// <summary>Fires when the device is lost on a tile without a placeholder.</summary>
    public Action? VideoLost { get; set; }

    internal void DeviceLost()
    {
        if (_disposed) return;
        if (_placeholder == null)
        {
            // A tile without a placeholder hides until a frame is drawn again.
            _video.IsVisible = false;
            // Reset so the first draw on the new device reveals the tile again.
            Interlocked.Exchange(ref _firstFrameShown, 0);
            VideoLost?.Invoke();
        }
        // A frame queued before the loss is dropped. The next frame that arrives after recovery is
        // drawn.
        Interlocked.Exchange(ref _pending, null);
    }

    internal void ReleaseTextures()
    {
        _planes?.Dispose();
        _planes = null;
    }

    PlaneTextures? _planes;
    long _received;
    long _replaced;
    long _drawTicks;

    internal PlaneTextures Upload(D3D11Device d3d, VideoFrame frame)
    {
        // Textures are recreated only when the frame no longer fits them. ReleaseTextures leaves
        // null, which forces recreation on the next upload.
        if (_planes == null || !_planes.Fits(frame))
        {
            _planes?.Dispose();
            _planes = PlaneTextures.Create(d3d, frame);
        }
        _planes.Write(d3d, frame);
        return _planes;
    }

    public (long Received, long Drawn, long Replaced, long Failed, TimeSpan DrawTime) Counters() =>
        (Interlocked.Read(ref _received), Interlocked.Read(ref _drawn),
         Interlocked.Read(ref _replaced), Interlocked.Read(ref _failures),
         TimeSpan.FromTicks(Interlocked.Read(ref _drawTicks)));

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        using (_compositor.DrawLock.EnterScope())
        {
            // Under the lock a draw in flight finishes before the native state goes, and none
            // that starts afterwards sees it.
            _compositor.Forget(this);
            // Swapped to 0 before the release, so a later draw reads 0 and requeues rather than
            // using the released pointer.
            Taltenor.Media.Interop.ComCall.Release(Interlocked.Exchange(ref _surfaceInterop, 0));
            _planes?.Dispose();
            _planes = null;
        }

        // The Composition objects below are disposed after the lock is released.
        Interlocked.Exchange(ref _pending, null);
        Volatile.Write(ref _lastDrawn, null);
        FirstFrameShown = null;
        VideoLost = null;
        _surface?.Dispose();
        _video.Dispose();
        _placeholder?.Dispose();
        _root.Dispose();
    }

    internal sealed record Pending(VideoFrame Frame, long ArrivedTicks);
}
