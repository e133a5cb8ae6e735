using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows;

/// <summary>
/// How a chat message's Figma link renders: a gallery or compare wall, a single card with
/// its picture, or a line only the sender sees.
/// </summary>
public abstract record FigmaMessagePart
{
    /// <summary>
    /// The private constructor keeps the nested records as the only kinds.
    /// </summary>
    private FigmaMessagePart()
    {
    }

    public sealed record Gallery : FigmaMessagePart;

    public sealed record Compare : FigmaMessagePart;

    public sealed record Card(LinkPreview Preview, ChatImageSize Image) : FigmaMessagePart;

    public sealed record OnlyYou(LinkPreview.PreviewState Reason, DateTimeOffset? Until) : FigmaMessagePart;

    /// <summary>
    /// Which form a message's link renders as: a layout, then the first frame or the state
    /// that stopped it.
    /// </summary>
    public static FigmaMessagePart? Choose(ChatMessage message, bool isLocal,
        Func<LinkPreview, bool> imageFailed)
    {
        var previews = message.LinkPreviews;
        // No previews means nothing to render.
        if (previews == null || previews.Count <= 0) return null;
        var preview = previews[0];
        if (message.LinkLayout is LinkLayout.Gallery or LinkLayout.Compare)
        {
            // The gallery and compare walls draw whatever is ready; with nothing ready,
            // only the sender sees when a seat frees up.
            if (previews.Any(preview => preview.State is LinkPreview.PreviewState.Ready))
                return message.LinkLayout == LinkLayout.Compare ? new Compare() : new Gallery();
            // With nothing ready, the sender's line uses the first seat-limited preview, and only
            // when it carries a time.
            if (isLocal && previews.FirstOrDefault(preview => preview.State is LinkPreview.PreviewState.SeatLimit)?.SeatLimitUntil is
                { } until)
                return new OnlyYou(LinkPreview.PreviewState.SeatLimit, until);
            return null;
        }
        // A card needs a ready preview with an image that has not failed to load. A ready preview
        // whose image failed gets no card and falls through to null.
        if (preview.State is LinkPreview.PreviewState.Ready && preview.Image is { } image && !imageFailed(preview))
            return new Card(preview, image);
        // These states carry no time, so Until stays null.
        if (isLocal && preview.State is LinkPreview.PreviewState.NotConnected
            or LinkPreview.PreviewState.NoAccess)
            return new OnlyYou(preview.State, null);
        // Waiting for a seat: only the sender gets the line saying when it frees up.
        if (isLocal && preview.State is LinkPreview.PreviewState.SeatLimit
            && preview.SeatLimitUntil is { } seatLimitUntil)
            return new OnlyYou(LinkPreview.PreviewState.SeatLimit, seatLimitUntil);
        // Other viewers see nothing for a preview that is not ready.
        return null;
    }

    /// <summary>
    /// Refreshing goes through the signed-in client, so only this client's own messages,
    /// not a guest's, offer it.
    /// </summary>
    public static bool CanRefresh(ChatMessage message, bool isLocal)
        => isLocal && !APIClient.LiveKitIdentity.IsGuest(message.AuthorIdentity);
}
