using System.ComponentModel;
using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Taltenor.Media.Rendering;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.Windows;
using CoreApp = Taltenor.Core.App;

namespace Taltenor.App.Windows;

/// A bubble face that carries video: the avatar fills the circle and, once there is a frame, the
/// camera draws over it. The photo stays underneath for every frame until that one arrives, and
/// comes back if video drops, so the room keeps its people instead of turning black.
public sealed class ParticipantVideoFace : Grid, IDisposable
{
    public ParticipantVideoFace(CallParticipant participant, double size, DeviceSettings settings)
    {
        _participant = participant;
        _size = size;
        _settings = settings;
        IsHitTestVisible = false;
        // A bubble's children are controls that announce themselves: the photo, or the live picture
        // that replaces it, must not speak on top of the tile's own accessible name.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_surface, AccessibilityView.Raw);
        _fallback = ParticipantBubble.Fallback(participant, size);
        // The photo goes in first so the surface added next draws over it.
        Children.Add(_fallback);
        Children.Add(_surface);
        _binding = new(Attach, Release);
        Loaded += (_, _) => OnLoaded();
        Unloaded += (_, _) => OnUnloaded();
        SizeChanged += (_, _) => Place();
        Sync();
    }

    internal VideoBubble? Renderer => _binding.Renderer;

    public void Update(CallParticipant participant)
    {
        _participant = participant;    // the track resolves at attach time
        if (!ParticipantBubble.IsFallbackFor(_fallback, participant))
        {
            // The name, photo or colours changed: a new photo takes the old one's place and visibility.
            var photo = ParticipantBubble.Fallback(participant, _size);
            // The new photo keeps the old one's visibility, so a photo hidden under live video
            // stays hidden.
            photo.Visibility = _fallback.Visibility;
            // Reusing the same index keeps the photo below the video surface, which is added after
            // it and draws on top.
            var at = Children.IndexOf(_fallback);
            Children.RemoveAt(at);
            Children.Insert(at, photo);
            _fallback = photo;
        }
        Sync();
    }

    private void Sync()
    {
        // Without a compositor there is no video to draw; the photo stays.
        var track = BubbleVideo.Track(_participant);
        if (track is not null && MeetingVideo.For(_surface) is null) track = null;
        _binding.Show(track, BubbleVideo.IsMirrored(_participant, _settings.IsMirrored));
    }

    private void OnLoaded()
    {
        // Loaded can fire again after a move; subscribing only while no root is held prevents
        // double handlers.
        if (_root is null && XamlRoot is { } root)
        {
            _root = root;
            _settings.PropertyChanged += OnSettingsChanged;
            root.Changed += OnRootChanged;
        }
        Sync();
        _binding.IsLive = true;
        Place();
    }

    private void OnUnloaded()
    {
        // Unloaded also fires for a control that stays loaded (moved within the tree); only a real
        // unload stops the video and lets go of the subscriptions.
        if (IsLoaded) return;
        Unsubscribe();
        _binding.IsLive = false;
    }

    private void Unsubscribe()
    {
        if (_root is not { } root) return;
        // Cleared first, so a second call (Dispose after an unload) does nothing.
        _root = null;
        _settings.PropertyChanged -= OnSettingsChanged;
        root.Changed -= OnRootChanged;
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null or empty property name means every property changed, so it also triggers a
        // resync.
        if (args.PropertyName is not ("IsMirrored" or null or ""))
            return;
        // Queued onto this control's dispatcher so Sync runs on the UI thread, whatever thread
        // raised the change.
        DispatcherQueue.TryEnqueue(Sync);
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Place();

    private VideoBubble Attach(bool mirrored)
    {
        var compositor = MeetingVideo.For(_surface)!;   // Sync never asks for video without one
        var bubble = compositor.CreateBubble(_participant.IsLocal ? "own camera" : "camera", mirrored);
        // The photo covers every frame up to the first one and pops back in if the picture stalls.
        bubble.FirstFrameShown = () => { if (ReferenceEquals(_shown, bubble)) _fallback.Visibility = Visibility.Collapsed; };
        // Both callbacks check that this bubble is still the one shown, so a released or replaced
        // bubble that reports late cannot change the current photo.
        bubble.VideoLost = () => { if (ReferenceEquals(_shown, bubble)) _fallback.Visibility = Visibility.Visible; };
        _shown = bubble;
        ElementCompositionPreview.SetElementChildVisual(_surface, bubble.Visual);
        Place();
        return bubble;
    }

    private void Release(VideoBubble bubble)
    {
        // A release for a bubble that has already been replaced is ignored, leaving the newer
        // bubble's visual and photo state alone.
        if (!ReferenceEquals(_shown, bubble)) return;
        _shown = null;
        ElementCompositionPreview.SetElementChildVisual(_surface, null);
        _fallback.Visibility = Visibility.Visible;
    }

    private void Place()
    {
        if (_shown is not { } bubble || XamlRoot is not { } root) return;
        var dip = Math.Min(ActualWidth, ActualHeight);
        // Written as !(dip > 0) so a NaN size is rejected as well as zero.
        if (!(dip > 0)) return;   // laid out too small to mean anything; the next size change retries
        try { bubble.Layout(Vector2.Zero, dip, root.RasterizationScale); }
        catch (Exception failure) { CoreApp.Log.Call($"video: bubble layout failed: {failure.GetType().Name} (0x{failure.HResult:X8})"); }
    }

    public void Dispose()
    {
        Unsubscribe();
        _binding.Dispose();
    }

    private readonly double _size;
    private readonly DeviceSettings _settings;
    private readonly BubbleVideoBinding<VideoBubble> _binding;
    private FrameworkElement _fallback;
    private CallParticipant _participant;
    private VideoBubble? _shown;
    private XamlRoot? _root;
    private readonly Border _surface = new() { IsHitTestVisible = false };
}

internal static class MeetingVideo
{
    /// The compositor for the bubbles' video drawn with this element, found from its visual's own
    /// compositor, created and cached the first time; a failed start is cached too, as none.
    public static VideoCompositor? For(UIElement element)
    {
        var compositor = ElementCompositionPreview.GetElementVisual(element).Compositor;
        if (s_compositors.TryGetValue(compositor, out var found))
            return found;
        VideoCompositor? created = null;
        try { created = VideoCompositor.Create(compositor, CoreApp.Log.Call); }
        catch (Exception failure)
        {
            CoreApp.Log.Call($"video: the bubbles' video drawing did not start ({failure.GetType().Name}: {failure.Message}); faces show photos");
        }
        // A null result is cached as well, so a failed start is not retried on every call.
        s_compositors[compositor] = created;
        return created;
    }

    // Keyed by compositor, not by element, so no window's controls are kept alive after it closed.
    // Only the app's thread touches it.
    private static readonly Dictionary<Microsoft.UI.Composition.Compositor, VideoCompositor?> s_compositors = new();
}
