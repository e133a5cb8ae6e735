using Taltenor.Core.CallKitCore;
using Taltenor.Core.Sharing;
namespace Taltenor.Core.Windows;

public abstract record FloatingTileItem {
  /// <summary>
  /// The private constructor limits subclasses to the nested cases, so Id's throwing arm is not
  /// reached by any of them.
  /// </summary>
  private FloatingTileItem() { }

  // MARK: - Identity

  /// Stable across share/share-link swaps so the diff animation keeps it put.
  public string Id => this switch {
    Participant participant => participant.Value.Id,
    Share share => "screen:" + share.Value.Id,
    ShareLink => "invite:link",
    _ => throw new System.InvalidOperationException()
  };

  // MARK: - Cases

  /// A remote participant's live-video tile.
  public sealed record Participant(ILayoutParticipant Value) : FloatingTileItem;

  /// A live screen-share / slide / monitor tile; the paint is the publisher's bubble gradient so the
  /// tile hangs off its name bubble.
  public sealed record Share(ScreenShare Value, double Hue, Taltenor.Core.DesignSystem.Tokens.BubbleGradients.Paint Gradient) : FloatingTileItem;

  /// The invite-link tile, last in the row.
  public sealed record ShareLink(Uri Url) : FloatingTileItem;

  // MARK: - Building the row

  /// The [tiles] for an orbital/dock: the remote tiles first, then the [shares], then the invite link.
  public static System.Collections.Generic.IReadOnlyList<FloatingTileItem> Row(
    System.Collections.Generic.IReadOnlyList<ILayoutParticipant> participants,
    System.Collections.Generic.IReadOnlyList<ScreenShare> shares,
    Uri? shareLink = null){
      // Row order is participants, then shares, then the link, and nothing is sorted here. Id
      // keeps each tile identifiable across diffs.
      List<FloatingTileItem> result = [];
      foreach(ILayoutParticipant participant in participants)
        result.Add(new FloatingTileItem.Participant(participant));

      // Each share gets its hue and gradient from SharePaints.Of, which is also given the
      // participants.
      foreach((ScreenShare share, double hue, Taltenor.Core.DesignSystem.Tokens.BubbleGradients.Paint paint) in SharePaints.Of(shares, participants))
        result.Add(new FloatingTileItem.Share(share, hue, paint));

      // With no link, the row simply ends after the shares.
      if(shareLink != null)
        result.Add(new FloatingTileItem.ShareLink(shareLink));
      
      return result;
    }
}
