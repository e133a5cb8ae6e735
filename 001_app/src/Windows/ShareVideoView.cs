/*
 * Hosts a shared video track's compositor visual inside a non-interactive border that fills the
 * view. A BubbleVideoBinding builds the bubble through Attach and tears it down through Release,
 * while Sync feeds it the current track at construction, on every track change and on each load.
 * Loaded and Unloaded switch the binding's liveness and the XamlRoot subscription. Place lays the
 * visual out to the view's size, rasterization scale and corner radius whenever one of these
 * changes or an animation ends. Mode and expected size are forwarded straight to the shown bubble.
 */
namespace Taltenor.App.Windows;

using System;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows;
using Taltenor.Media.Rendering;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;

/// <summary>
/// The shared video's surface: the compositor video entity shown as one bounded
/// rectangle, laid out to the view's size with the box's rounded corners. While a
/// transition runs, layout changes are applied without animation.
/// </summary>
public sealed class ShareVideoView : Grid, IDisposable
{
    private readonly BubbleVideoBinding<VideoBubble> _binding;
    private readonly VideoShape _shape;
    private readonly string _logName;
    private readonly Border _surface = new() { IsHitTestVisible = false };
    private IShareVideoTrack _track;
    private VideoLayoutMode _mode;
    private double _cornerRadius;
    private VideoDimensions? _expected;
    private bool _isAnimating;
    /// <summary>
    /// The bubble currently attached to the surface; Release and the first-frame callback compare
    /// against it so a replaced bubble is ignored.
    /// </summary>
    private VideoBubble _shown;
    private XamlRoot _root;

    public ShareVideoView(IShareVideoTrack track, VideoShape shape, VideoLayoutMode mode, string logName, double cornerRadius = 0,
        VideoDimensions? expectedSize = null)
    {
        _track = track;
        _shape = shape;
        _mode = mode;
        _logName = logName;
        _cornerRadius = cornerRadius;
        _expected = expectedSize;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_surface, AccessibilityView.Raw);
        Children.Add(_surface);
        // The binding calls Attach to build a bubble and Release to tear one down; the factory's
        // argument is not used.
        _binding = new BubbleVideoBinding<VideoBubble>(_ => Attach(), Release);
        Loaded += (_, _) => OnLoaded();
        Unloaded += (_, _) => OnUnloaded();
        SizeChanged += (_, _) => Place();
        Sync();
    }

    // The bubble is built lazily on first attach.
    internal VideoBubble Renderer => _binding.Renderer;

    public IShareVideoTrack Track
    {
        get => _track;
        set
        {
            if (ReferenceEquals(_track, value)) return;
            _track = value;
            Sync();
        }
    }

    public VideoLayoutMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            // Only forwarded while a bubble is shown; a later Attach reads _mode itself.
            _shown?.Mode = value;
        }
    }

    public double BoxCornerRadius
    {
        get => _cornerRadius;
        set
        {
            if (_cornerRadius == value) return;
            _cornerRadius = value;
            Place();
        }
    }

    public VideoDimensions? ExpectedSize
    {
        get => _expected;
        set
        {
            // No equality check here, so assigning the same size still forwards it to the bubble.
            _expected = value;
            _shown?.ExpectedSize = value;
        }
    }

    public bool IsAnimating
    {
        get => _isAnimating;
        set
        {
            if (_isAnimating == value) return;
            _isAnimating = value;
            // Once the animation ends, Place runs again with surface resizing enabled so the
            // surface catches up with the final size.
            if (!value) Place();
        }
    }

    private void Sync()
    {
        IVideoTrack source = _track as IVideoTrack;
        // A track that is not an IVideoTrack, or a surface with no compositor, yields a null
        // source and the binding shows nothing.
        if (source != null && MeetingVideo.For(_surface) == null) source = null;
        _binding.Show(source, mirrored: false);
    }

    private void OnLoaded()
    {
        // _root guards against subscribing twice over repeated loads; Unsubscribe clears it.
        if (_root == null && XamlRoot is { } root)
        {
            _root = root;
            root.Changed += OnRootChanged;
        }
        Sync();
        _binding.IsLive = true;
        Place();
    }

    private void OnUnloaded()
    {
        // A pure reparent fires Unloaded while the view is already loaded again; the
        // video stays attached then.
        if (IsLoaded) return;
        Unsubscribe();
        _binding.IsLive = false;
    }

    private void Unsubscribe()
    {
        if (_root is not { } root) return;
        _root = null;
        root.Changed -= OnRootChanged;
    }

    // The window can move between displays; re-place so the video follows the live
    // XamlRoot's rasterization scale.
    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Place();

    private VideoBubble Attach()
    {
        VideoCompositor c = MeetingVideo.For(_surface);
        VideoBubble video = c.CreateShareVideo(_logName, _shape, _mode);
        video.ExpectedSize = _expected;
        video.FirstFrameShown = () =>
        {
            // A late callback from a bubble that has since been replaced logs nothing.
            if (ReferenceEquals(_shown, video)) Taltenor.Core.App.Log.Share(_logName + ": first frame shown");
        };
        _shown = video;
        // The bubble's visual becomes the border's child visual, so it is clipped and hit-tested
        // as the border.
        ElementCompositionPreview.SetElementChildVisual(_surface, video.Visual);
        Taltenor.Core.App.Log.Share($"{_logName}: video attached ({_mode})");
        Place();
        return video;
    }

    private void Release(VideoBubble video)
    {
        // Releasing a bubble that is no longer shown does nothing, so it cannot detach a newer
        // visual.
        if (!ReferenceEquals(_shown, video)) return;
        _shown = null;
        if (video.PlaceholdersDropped > 0)
            Taltenor.Core.App.Log.Share($"{_logName}: {video.PlaceholdersDropped} blank server frame(s) kept off screen (F47)");
        Taltenor.Core.App.Log.Share(_logName + ": video detached");
        ElementCompositionPreview.SetElementChildVisual(_surface, null);
    }

    private void Place()
    {
        VideoBubble video = _shown;
        if (video == null || XamlRoot is not { } root) return;
        double w = ActualWidth, h = ActualHeight;
        // The negated comparisons also reject NaN, so layout waits for a real size, such as the 0
        // by 0 before the first measure.
        if (!(w > 0) || !(h > 0)) return;
        try
        {
            // The box spans the whole view from its origin; while _isAnimating is set the surface
            // keeps its old size and only the layout moves.
            video.LayoutBox(global::System.Numerics.Vector2.Zero, new global::System.Numerics.Vector2((float)w, (float)h),
                root.RasterizationScale, (float)_cornerRadius, resizeSurface: !_isAnimating);
        }
        catch (Exception e)
        {
            // A failure is logged with its type name and HRESULT and swallowed, so a size or root
            // change never throws out of its event handler.
            Taltenor.Core.App.Log.Share($"{_logName}: video layout failed: {e.GetType().Name} (0x{e.HResult:X8})");
        }
    }

    public void Dispose()
    {
        Unsubscribe();
        _binding.Dispose();
    }
}
