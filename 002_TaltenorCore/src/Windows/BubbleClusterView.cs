using System.Globalization;
namespace Taltenor.Core.Windows;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Taltenor.Core.CallKitCore;
using SmartRoomAudio;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;

/// <summary>
/// Pure layout facts for the bubble meeting view: the bubble row's
/// horizontal placement, the chrome and floating pill offsets, badges,
/// notices, the share control, the share line, and the page arithmetic.
/// Stateless.
/// </summary>
public static class BubbleClusterView
{
    public const double ChromeInset = 14;
    public const double BubbleTopOffset = 40;
    public const double BottomInset = 10;
    public const double SidePadding = 28;
    public const double LeaveButtonSize = 42;
    public const double BottomPillHeight = 52;
    public const double QuickFieldBottom = 70;

    /// <summary>Where the mounted run's left edge lands.</summary>
    public static double RowMinX(double width, double rowWidth, int maximumOffset)
    {
        // While paging, the row stays pinned to the side padding. Otherwise it is centred, but
        // never closer to the edge than SidePadding. Width 400 with a 200 row gives 100; a 380 row
        // would give 10, so it gets 28.
        return maximumOffset > 0 ? SidePadding : SwiftMath.Max(SidePadding, (width - rowWidth) / 2);
    }

    public readonly record struct ChromePlacement(
        double LeaveLeading,
        /// <summary>The top pill's trailing padding.</summary>
        double TopPillTrailing,
        double PagerTrailing,
        /// <summary>The pager's top padding.</summary>
        double PagerTop,
        double BottomPillOffsetX);

    /// <summary>The chrome placement for the row's bounds.</summary>
    public static ChromePlacement Chrome(double rowLowerBound, double rowUpperBound, double width, double tile)
    {
        // Each padding is floored at 0 so that a row reaching the edge never gives a negative
        // padding. PagerTrailing also keeps QuickFieldBottom clear. BottomPillOffsetX is the row
        // centre's offset from the view centre: a row from 28 to 228 in width 400 gives 128 - 200
        // = -72.
        return new ChromePlacement(
            LeaveLeading: SwiftMath.Max(0, rowLowerBound - ChromeInset),
            TopPillTrailing: SwiftMath.Max(0, width - rowUpperBound - ChromeInset),
            PagerTrailing: SwiftMath.Max(0, width - rowUpperBound - ChromeInset - QuickFieldBottom),
            PagerTop: BubbleTopOffset + tile / 2 - 18,
            BottomPillOffsetX: (rowLowerBound + rowUpperBound) / 2 - width / 2);
    }

    /// <summary>The recording dot's padding on the content's leading
    /// edge: past the Leave button, following the row's start.</summary>
    public static CGPoint RecordingButtonPadding(double rowMinX)
    {
        // The x tracks the Leave button's leading edge plus its size and an 8-point gap, so
        // rowMinX 28 gives 14 + 42 + 8 = 64. The y is fixed at 19.
        return new CGPoint(
            SwiftMath.Max(0, rowMinX - ChromeInset) + LeaveButtonSize + 8,
            19);
    }

    /// <summary>The upload chip's vertical position, above the
    /// floating pill and the inline field.</summary>
    public static double UploadChipBottom(bool isFieldOpen)
    {
        // The chip sits at 126 with the field open and at 62 (52 + 10) without it.
        return isFieldOpen ? 126 : BottomPillHeight + 10;
    }

    /// <summary>The floating field's width ceiling.</summary>
    public static double PillMaximumWidth(double tile)
    {
        return tile + 48;
    }

    /// <summary>The unread badge, capped at 99; none when nothing is
    /// unread.</summary>
    public static string? UnreadBadge(int unreadCount)
    {
        // Counts above 99 show "99". Zero or negative counts give no badge.
        return unreadCount > 0 ? Math.Min(unreadCount, 99).ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The local share count over the screen button, only past
    /// one.</summary>
    public static string? ShareBadge(int localShares)
    {
        // A single share gets no badge.
        return localShares > 1 ? localShares.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// <summary>The notice shown, if any: nothing while locked, then
    /// reconnecting, same-room, events, device and share-error notices
    /// in that order.</summary>
    public static Notice? NoticeShown(bool isLocked, bool isReconnecting, bool hasSameRoomWarning, bool hasEventsNotice, bool hasShareError, bool hasDeviceNotice = false)
    {
        // A lock hides every notice. Device is checked ahead of ShareError, even though its
        // parameter comes last and defaults to false.
        if (isLocked) return null;
        if (isReconnecting) return Notice.Reconnecting;
        if (hasSameRoomWarning) return Notice.SameRoom;
        if (hasEventsNotice) return Notice.Events;
        if (hasDeviceNotice) return Notice.Device;
        if (hasShareError) return Notice.ShareError;
        return null;
    }

    /// <summary>The share control's shape: a start menu before the first
    /// share, enabled while more can be shared.</summary>
    public static ShareControl ShareControlShown(int localShares, bool canShareMore)
    {
        // After the first share the start control is always disabled, whatever canShareMore says.
        return localShares == 0 ? new ShareControl(IsStartMenu: true, IsStartEnabled: canShareMore) : new ShareControl(IsStartMenu: false, IsStartEnabled: false);
    }

    /// <summary>A share's floating line: the sharer's first name before
    /// the shared thing.</summary>
    public static string ShareLabel(ScreenShare share, Localization l)
    {
        // The name is split on spaces only. A name that is empty or all spaces has no first entry,
        // so the whole name is used as it stands.
        string? firstName = share.ParticipantName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? share.ParticipantName;
        return share.Label.Length == 0
            ? l.Format("floating.screenLabel", firstName)
            : l.Format("floating.screenLabelNamed", firstName, share.Label);
    }

    /// <summary>
    /// The page arithmetic: the Back/Forward handlers, kept within the
    /// pages, and the enabled checks.
    /// </summary>
    public static class Pager
    {
        public static int Back(int offset)
        {
            return Math.Max(0, offset - 1);
        }

        public static int Forward(int offset, int maximumOffset)
        {
            return Math.Min(maximumOffset, offset + 1);
        }

        public static bool CanGoBack(int offset)
        {
            return offset != 0;
        }

        public static bool CanGoForward(int offset, int maximumOffset)
        {
            return offset < maximumOffset;
        }

        /// <summary>Keeps the offset from passing the last page.</summary>
        public static int Clamped(int offset, int maximumOffset)
        {
            // Only the upper bound is enforced, so the offset stays valid when the page count
            // shrinks.
            return Math.Min(offset, maximumOffset);
        }

        /// <summary>The pager shows only when there is more than one
        /// page.</summary>
        public static bool IsShown(int maximumOffset)
        {
            return maximumOffset > 0;
        }
    }

    /// <summary>The top pill's screen-share control, settled by
    /// <see cref="ShareControlShown"/>.</summary>
    public readonly record struct ShareControl(bool IsStartMenu, bool IsStartEnabled);

    public enum Notice
    {
        Reconnecting,
        SameRoom,
        Events,
        Device,
        ShareError,
    }
}

public sealed record BubbleShotOverlayLayout(double Diameter)
{
    public const double ScrimOpacity = 0.45;

    /// <summary>
    /// The button is 20% of the diameter, clamped to 24..56. Diameter 200 gives a 40 button, a 22
    /// icon and a gap of 12; diameter 100 gives 20, raised to 24.
    /// </summary>
    public double ButtonSize => Math.Min(56, Math.Max(24, Rounded(this.Diameter * 0.2)));
    public double IconSize => Rounded(this.ButtonSize * 0.55);
    public double Gap => Math.Max(8, Rounded(this.Diameter * 0.06));
    /// <summary>
    /// Unlike the sizes above, this one is not rounded.
    /// </summary>
    public double DigitSize => Math.Max(28, this.Diameter * 0.42);
    public double ReviewGradientHeight => this.ButtonSize + this.Gap * 3;
    public double BadgeSize => this.ButtonSize * 1.4;
    public double BadgeRadius => this.ButtonSize * 0.4;

    /// <summary>
    /// Rounds to whole points with half-points away from zero, not C#'s
    /// default ToEven.
    /// </summary>
    private static double Rounded(double value)
    {
        return Math.Round(value, MidpointRounding.AwayFromZero);
    }

    public static string SpokenStatus(BubbleShotState state, Localization l)
    {
        return state switch
        {
            BubbleShotState.Countdown countdown => l.Format("room.selfMenu.countdownStatus", countdown.Remaining.ToString(CultureInfo.InvariantCulture)),
            BubbleShotState.Review review => review.HasFailed ? l["room.selfMenu.saveFailed"] : l["room.selfMenu.reviewStatus"],
            BubbleShotState.Saved => l["room.selfMenu.saved"],
            BubbleShotState.CaptureFailed => l["room.selfMenu.captureFailed"],
            _ => "",
        };
    }
}
