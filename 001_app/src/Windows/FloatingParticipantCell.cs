using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;
using WinRT;

namespace Taltenor.App.Windows;

/// <summary>
/// The shared occupant bubble inside the group cluster. It composes
/// <see cref="ParticipantBubble"/> and, beside it, the pill that carries new messages. A tap on
/// the pill opens the quick field (resolved fresh from <see cref="FloatingDockContext.QuickField"/>,
/// so a mode switch is honoured), or the chat panel when there is no quick field.
/// </summary>
internal sealed class FloatingParticipantCell : Grid
{
    private FloatingParticipantCell(
        ParticipantTile tile,
        BubbleMessagePillSlot pill,
        string displayName)
    {
        Tile = tile;
        Pill = pill;
        DisplayName = displayName;
        // The tile is added before the pill so the pill draws above the bubble within the grid.
        Children.Add(tile);
        Children.Add(pill);
    }

    /// <summary>The occupant bubble inside this cell.</summary>
    public ParticipantTile Tile { get; }

    /// <summary>The pill slot beside <see cref="Tile"/> that carries new messages.</summary>
    public BubbleMessagePillSlot Pill { get; }

    /// <summary>The occupant's name.</summary>
    public string DisplayName { get; }

    /// <summary>Builds one occupant cell beside its message pill.</summary>
    public static FloatingParticipantCell Make(
        FloatingDockContext context, CallParticipant participant, double size, bool locked)
    {
        var session = context.Session;
        var l = context.Localization;
        var tile = ParticipantBubble.Make(session, participant, size, l,
            isLocked: locked);
        // The pill is keyed by the participant's Id within the session's chat bubbles, so it only
        // carries that occupant's messages.
        var pill = new BubbleMessagePillSlot(
            session.Chat.Bubbles,
            participant.Id,
            size,
            participant.DisplayName,
            // The quick field resolves per tap so flipping the mode switch is honoured.
            onOpenChat: () =>
            {
                if (context.QuickField is { } q) q.Open(); else context.OnOpenChat?.Invoke();
            },
            l,
            maximumWidth: BubbleClusterView.PillMaximumWidth(size))
        {
            // A locked cell shows the bubble in its locked look and never shows a message pill.
            Visibility = locked ? Visibility.Collapsed : Visibility.Visible,
        };
        // The cell is sized to the bubble alone. The pill's width is capped separately by
        // PillMaximumWidth(size).
        return new FloatingParticipantCell(tile, pill, participant.DisplayName) { Width = size, Height = size };
    }
}
