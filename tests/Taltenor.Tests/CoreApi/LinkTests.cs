using Taltenor.Core.DeepLink;
using Xunit;

namespace Taltenor.Tests.CoreApi;

public class LinkTests
{
    private static readonly IReadOnlySet<string> Schemes = new HashSet<string> { "taltenor" };

    [Fact]
    public void A_deep_link_is_split_into_decoded_segments_and_its_handoff_ticket()
    {
        var link = DeepLinkParser.Parse("taltenor://r/acme/stand%20up?handoff=t%2B1+x#top", Schemes);

        Assert.Equal(new DeepLinkRoute.Room("acme", "stand up"), link?.Route);
        Assert.Equal("t+1 x", link?.HandoffTicket);
        Assert.Equal(new DeepLinkRoute.Home(), DeepLinkParser.Parse("taltenor://", Schemes)?.Route);
        Assert.Null(DeepLinkParser.Parse("taltenor://#only-a-fragment", Schemes));
    }

    [Fact]
    public void A_pasted_web_address_or_path_gives_the_room_it_names()
    {
        Assert.Equal(new DeepLinkRoute.Room("acme", "stand up"),
            DeepLinkParser.RoomRoute("  https://taltenor.example/r/acme/stand%20up\n", Schemes));
        Assert.Equal(new DeepLinkRoute.Instant("k3y"), DeepLinkParser.RoomRoute("/i/k3y", Schemes));
        Assert.Null(DeepLinkParser.RoomRoute("https://taltenor.example/w/acme", Schemes));
    }
}
