/*
 * Models the items shown in a bubble field as a closed set of record cases (a participant, a
 * screen share, an invite link) and builds their ordered list. Field appends every participant
 * first, then each share with the hue and gradient that SharePaints.Of pairs with it, then the
 * link if one is given. Id gives each case a string key.
 */
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows;

namespace Taltenor.Core.CallKitCore;

public abstract record BubbleFieldItem
{
    /// <summary>
    /// A private constructor lets only the nested records derive, so the switch in Id covers every
    /// case.
    /// </summary>
    private BubbleFieldItem()
    {
    }

    public string Id => this switch
    {
        Participant (var participant) => participant.Id,

        Share (var share, _, _) => $"screen:{share.Id}",

        ShareLink => "invite:link",

        _ => throw new InvalidOperationException(),
    };

    public static IReadOnlyList<BubbleFieldItem> Field(
        IEnumerable<ILayoutParticipant> participants,
        Uri? shareLink) =>
        Field(participants, [], shareLink);

    public static IReadOnlyList<BubbleFieldItem> Field(
        IEnumerable<ILayoutParticipant> participants,
        IReadOnlyList<ScreenShare> shares,
        Uri? shareLink)
    {
        // Materialized once, because the list is read both by the loop and by SharePaints.Of.
        var persons = participants.ToList();
        var items = new List<BubbleFieldItem>();

        foreach (var person in persons)
        {
            items.Add(new Participant(person));
        }

        foreach (var (share, hue, gradient) in SharePaints.Of(shares, persons))
        {
            items.Add(new Share(share, hue, gradient));
        }

        if (shareLink is not null)
        {
            items.Add(new ShareLink(shareLink));
        }

        return items;
    }

    public sealed record Participant(ILayoutParticipant Value)
        : BubbleFieldItem;

    public sealed record Share(ScreenShare Value, double Hue, BubbleGradients.Paint Gradient)
        : BubbleFieldItem;

    public sealed record ShareLink(Uri Url)
        : BubbleFieldItem;
}
