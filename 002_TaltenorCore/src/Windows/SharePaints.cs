/*
 * Pairs each screen share with its publisher's hue and bubble-gradient paint, looking publishers
 * up by id; a share whose publisher is absent gets hue zero and a fallback gradient keyed by its
 * participant identity.
 */
using Taltenor.Core.Sharing;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.DesignSystem.Tokens.BubbleGradients;
namespace Taltenor.Core.Windows;

public static class SharePaints {
  // MARK: - Paint

  /// The [shares] paired with their publisher's bubble-gradient paint + hue, order preserved.
  public static System.Collections.Generic.IReadOnlyList<(ScreenShare, double, Paint)> Of(
    System.Collections.Generic.IReadOnlyList<ScreenShare> shares,
    System.Collections.Generic.IReadOnlyList<ILayoutParticipant> participants
  ) {
    var publishers = new System.Collections.Generic.Dictionary<string, ILayoutParticipant>(System.StringComparer.Ordinal);
    foreach(ILayoutParticipant participant in participants){
      // TryAdd keeps the first participant for a duplicate id instead of throwing.
      publishers.TryAdd(participant.Id, participant);
    }

    return shares.Select(delegate(ScreenShare share) {
        // A miss leaves author null, which the fallbacks below cover.
        publishers.TryGetValue(share.ParticipantIdentity, out var author);
        return (share,
          author?.Hue ?? OKLCH.Hue(0),
          (author?.BubbleGradient) ?? BubbleGradient.Fallback(share.ParticipantIdentity));
    }).ToList();
  }
}
