/*
 * Builds and refreshes screen-share tiles for both the floating dock and the in-call bubble field.
 * Each public Make or Update adapts its context into the shared private one: floating tiles open
 * through the dock's OnOpenShare callback and follow the session's floating lock, while field
 * tiles open through Session.ShowShare and are never locked. Update refreshes an existing tile in
 * place and returns false when the tile no longer fits the item.
 */
using System;
using Microsoft.UI.Xaml;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows;
using Taltenor.Media.Rendering;
using static Taltenor.Core.Windows.BubbleClusterView;

namespace Taltenor.App.Windows;

/// <summary>
/// The floating view's screen-share tiles, built from the same shared character as the in-call
/// field. The two differ only in how a tap opens the share and in whether the floating lock
/// applies.
/// </summary>
internal static class ShareBubbles
{
    /// <summary>Builds the floating view's tile for <paramref name="item"/>.</summary>
    public static ScreenShareTile Make(FloatingDockContext context, FloatingTileItem.Share item, double size) =>
        Make(item.Value, item.Hue, item.Gradient, size, context.Localization, context.Session,
            onOpen: id => context.OnOpenShare?.Invoke(id),
            isLocked: context.Session.IsFloatingLocked,
            label: "dock share");

    /// <inheritdoc cref="Make(FloatingDockContext, FloatingTileItem.Share, double)"/>
    public static ScreenShareTile Make(CallViewContext context, BubbleFieldItem.Share item, double size) =>
        Make(item.Value, item.Hue, item.Gradient, size, context.Localization, context.Session,
            onOpen: id => context.Session.ShowShare(id),
            isLocked: false,
            label: "field share");

    /// <summary>
    /// The label string is handed to the video view only, so dock and field videos carry different
    /// names.
    /// </summary>
    private static ScreenShareTile Make(
        ScreenShare share, double hue, BubbleGradients.Paint gradient, double size,
        Localization l, CallSession session,
        Action<string> onOpen, bool isLocked, string label)
    {
        var track = share.Track;
        // The video fills a square box with no corner rounding; a known share size is truncated to
        // whole pixels, so 1920.6 by 1080 becomes 1920 by 1080, and an unknown size passes null.
        var video = new ShareVideoView(
            track,
            VideoShape.Box,
            VideoLayoutMode.Fill,
            label,
            cornerRadius: 0.0,
            expectedSize: share.Dimensions is { } dims
                ? new VideoDimensions((int)dims.Width, (int)dims.Height)
                : null);
        // The sounding flag is read once here; later changes reach the tile only through Update.
        return new ScreenShareTile(
            share, hue, gradient, size, l,
            onOpen,
            isLocked: isLocked,
            video: video,
            isSounding: session.SoundingShareIds.Contains(share.Id))
        { Width = size, Height = size };
    }

    /// <summary>Updates a tile built by <see cref="Make(FloatingDockContext, FloatingTileItem.Share, double)"/> in place.</summary>
    public static bool Update(FloatingDockContext context, FrameworkElement view, FloatingTileItem.Share item) =>
        Update(view, item.Value, context.Localization, context.Session, context.Session.IsFloatingLocked);

    /// <inheritdoc cref="Update(FloatingDockContext, FrameworkElement, FloatingTileItem.Share)"/>
    public static bool Update(CallViewContext context, FrameworkElement view, BubbleFieldItem.Share item) =>
        Update(view, item.Value, context.Localization, context.Session, isLocked: false);

    private static bool Update(FrameworkElement view, ScreenShare share, Localization l, CallSession session, bool isLocked)
    {
        // The share id, label, lock state and video view are not reassigned here, so any mismatch
        // in them returns false and leaves the view untouched.
        if (view is not ScreenShareTile tile
            || tile.ShareId != share.Id
            || tile.Label != ShareLabel(share, l)
            || tile.IsLocked != isLocked
            || tile.Video is not ShareVideoView video)
            return false;

        // Reassigning the track and expected size keeps the existing video view rather than
        // building a new one.
        video.Track = share.Track;
        video.ExpectedSize = share.Dimensions is { } dims
            ? new VideoDimensions((int)dims.Width, (int)dims.Height)
            : null;
        // Refreshed on every successful update so the tile follows the session's current set of
        // sounding shares.
        tile.IsSounding = session.SoundingShareIds.Contains(share.Id);
        return true;
    }
}
