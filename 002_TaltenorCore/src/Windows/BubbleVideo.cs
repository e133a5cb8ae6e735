namespace Taltenor.Core.Windows;

using System;
using System.Collections.Generic;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using SmartRoomAudio;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;

/// <summary>
/// The bubble's video decisions: the track <see cref="BubbleView"/> shows
/// and its mirroring, with the LiveKit handles left to the host view.
/// </summary>
public static class BubbleVideo
{
    /// <summary>The track the bubble shows: a disabled or locally hidden
    /// camera shows the avatar instead.</summary>
    public static IVideoTrack? Track(CallParticipant participant)
    {
        // A track is shown only when it exists, the camera is enabled and the video is not hidden
        // locally.
        if (!(participant.VideoTrack is { } track)
            || !participant.IsCameraEnabled
            || participant.IsVideoLocallyHidden)
        {
            return null;
        }
        return track;
    }

    /// <summary>Self view only, and only with the preference on.</summary>
    public static bool IsMirrored(CallParticipant participant, bool mirrorPreference)
    {
        return participant.IsLocal && mirrorPreference;
    }
}

/// <summary>
/// Synchronizes one track into one renderer with a single decision:
/// detach the previous track, release and dispose the renderer, then
/// attach a fresh one. Nothing renders while the binding is not live or
/// after Dispose.
/// </summary>
public sealed class BubbleVideoBinding<TRenderer> : IDisposable
    where TRenderer : class, IVideoRenderer, IDisposable
{
    private readonly Func<bool, TRenderer> _create;
    private readonly Action<TRenderer> _release;

    private IVideoTrack? _wanted;
    private bool _wantsMirrored;
    private bool _isLive;
    private bool _isDisposed;
    private IVideoTrack? _attached;
    private bool _attachedMirrored;

    public BubbleVideoBinding(Func<bool, TRenderer> create, Action<TRenderer> release)
    {
        _create = create;
        _release = release;
    }

    /// <summary>The mounted renderer while a track is attached and live.</summary>
    public TRenderer? Renderer { get; private set; }

    public IVideoTrack? AttachedTrack => _attached;

    /// <summary>Whether the host's surface is visible enough to render.</summary>
    public bool IsLive
    {
        get => _isLive;
        set
        {
            if (_isLive == value) return;
            _isLive = value;
            Sync();
        }
    }

    /// <summary>Show this track with this mirroring; null clears to the
    /// avatar. A track or mirroring change tears the renderer down and
    /// attaches a fresh one.</summary>
    public void Show(IVideoTrack? track, bool mirrored)
    {
        _wanted = track;
        _wantsMirrored = mirrored;
        Sync();
    }

    private void Sync()
    {
        // When the binding is disposed or not live, the effective track is null, and that tears
        // down any mounted renderer.
        var effective = _isDisposed || !_isLive ? null : _wanted;

        if (Renderer is not null)
        {
            // Tracks are compared by reference. Mirroring is fixed when the renderer is created,
            // so changing it also needs a fresh renderer.
            if (effective is null || !ReferenceEquals(effective, _attached) || _wantsMirrored != _attachedMirrored)
            {
                Detach();
            }
        }

        // A renderer still mounted here already shows the same track with the same mirroring, so
        // it is kept.
        if (effective is null || Renderer is not null) return;

        var renderer = _create(_wantsMirrored);
        Renderer = renderer;
        _attached = effective;
        _attachedMirrored = _wantsMirrored;
        effective.Add(renderer);
    }

    private void Detach()
    {
        var renderer = Renderer;
        var attached = _attached;
        // Both fields are cleared before any callback runs. A throwing callback then still leaves
        // the binding detached, and the next Sync can attach afresh.
        Renderer = null;
        _attached = null;

        // The nested finally blocks make release run even if Remove throws, and Dispose run even
        // if release throws.
        try
        {
            attached!.Remove(renderer!);
        }
        finally
        {
            try
            {
                _release(renderer!);
            }
            finally
            {
                renderer!.Dispose();
            }
        }
    }

    /// <summary>Permanent: disposal detaches any attached renderer.</summary>
    public void Dispose()
    {
        // Calling Dispose again does nothing. A later Show only records the request, because Sync
        // sees the disposed flag.
        if (_isDisposed) return;
        _isDisposed = true;
        Sync();
    }
}
