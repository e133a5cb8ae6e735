using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Sharing;

namespace Taltenor.Core.Windows;

/// The presenter's arrangement choice for the share stage: nil pinned = the grid, an index = that share spotlit.
public static class ScreenShareStage
{
    public const double CanvasZIndex = 10;
    public const double RailZIndex = 20;
    public const double HeaderZIndex = 30;
    public const double HeaderPadding = 16;

    /// A tile's role on the stage.
    public enum TileRole { Grid, Spotlight, Thumbnail }

    /// <summary>
    /// With no pin every tile is Grid; with a pin only that index is Spotlight. A pin outside the
    /// list leaves every tile a Thumbnail.
    /// </summary>
    public static TileRole Role(int index, int? pinnedIndex) => pinnedIndex switch
    {
        null => TileRole.Grid,
        { } pinned => index == pinned ? TileRole.Spotlight : TileRole.Thumbnail,
    };

    /// <summary>
    /// Thumbnails sit on the rail's layer, above the canvas at 10; grid and spotlight tiles stay at
    /// 0, and the header at 30 is above all.
    /// </summary>
    public static double TileZIndex(TileRole role) => role == TileRole.Thumbnail ? RailZIndex : 0;

    public static double CornerRadius(TileRole role) => role == TileRole.Grid ? 24 : 0;

    public static double BorderWidth(TileRole role) => role == TileRole.Thumbnail ? 2 : 1;

    public static bool IsBorderAccent(TileRole role) => role == TileRole.Thumbnail || role == TileRole.Spotlight;

    public static double SurfaceOpacity(TileRole role) => role == TileRole.Grid ? 0.4 : 0.7;

    public static bool FillsTile(TileRole role) => role == TileRole.Thumbnail;

    /// <summary>
    /// The spotlit tile is the only one that is not clickable.
    /// </summary>
    public static bool IsTileButton(TileRole role) => role != TileRole.Spotlight;

    /// <summary>
    /// Back-to-grid stays hidden when only one share exists, even while pinned.
    /// </summary>
    public static bool ShowsBackToGrid(int? pinnedIndex, int shareCount) => pinnedIndex is not null && shareCount > 1;

    /// <summary>
    /// Range-checked, so a pin past the end of the list hides the button.
    /// </summary>
    public static bool ShowsScreenshotButton(int? pinnedIndex, int shareCount) => pinnedIndex is { } index && index >= 0 && index < shareCount;

    /// <summary>
    /// Only shares whose ids are in localShareIds offer stop, and only while pinned.
    /// </summary>
    public static bool ShowsStopShare(int? pinnedIndex, IReadOnlyList<ScreenShare> shares, IReadOnlySet<string> localShareIds) =>
        pinnedIndex is { } index && index >= 0 && index < shares.Count && localShareIds.Contains(shares[index].Id);

    /// The pinned or single share names its sharer, the grid counts.
    public static string Headline(IReadOnlyList<ScreenShare> shares, int? pinnedIndex, Preferences.Localization l) =>
        pinnedIndex is { } index && index >= 0 && index < shares.Count
            ? l.Format("room.stage.sharing", [shares[index].ParticipantName])
            : shares.Count == 1 ? l.Format("room.stage.sharing", [shares[0].ParticipantName])
            : l.FormatCount("room.stage.multiSharing", shares.Count);

    /// <summary>
    /// An empty label titles the share by its sharer alone.
    /// </summary>
    public static string ShareTitle(ScreenShare share, Preferences.Localization l) =>
        share.Label.Length == 0 ? share.ParticipantName : l.Format("room.stage.shareNamed", [share.ParticipantName, share.Label]);

    public static string TileLabel(TileRole role, ScreenShare share, Preferences.Localization l) =>
        role == TileRole.Grid
            ? l.Format("room.stage.focusShare", [ShareTitle(share, l)])
            : l.Format("room.stage.spotlightShare", [ShareTitle(share, l)]);

    // Thumbnails fill their tile; the grid and the spotlight fit the whole frame.
    public static VideoLayoutMode VideoMode(TileRole role) => FillsTile(role) ? VideoLayoutMode.Fill : VideoLayoutMode.Fit;

    // The rail's rect in the container.
    public static CGRect RailFrame(CGSize container) => new(container.Width - ParticipantRail.Width - 9.6, HeaderPadding, ParticipantRail.Width, container.Height - HeaderPadding * 2);
}

/// The participant rail's sizes and the message clearance above each row (row 0 gets none).
public static class ParticipantRail
{
    public const double Width = 200;
    public const double Gap = 13;
    public const double TileSize = 104;
    public const double TopPadding = 30;

    // The room a message pill needs above a tile, beyond the gap.
    public static double MessageClearance { get => SmartRoomAudio.SwiftMath.Max(0, Taltenor.Core.DesignSystem.BubbleMessagePillLayout.FootprintHeight(TileSize) - Gap); }

    /// <summary>
    /// Evaluates to ceil(22.152) = 23.
    /// </summary>
    public static double BottomPadding { get => Math.Ceiling(SmartRoomAudio.SwiftMath.Min(22.152, 60)); }

    /// <summary>
    /// The first row never gets clearance, whatever its message.
    /// </summary>
    public static double RowTopPadding(bool isFirst, bool hasMessage) => !isFirst && hasMessage ? MessageClearance : 0;
}
