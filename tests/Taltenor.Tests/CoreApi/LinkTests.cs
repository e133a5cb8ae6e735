/*
 * Checks that DeepLinkParser decodes percent escapes in path segments and reads the handoff value
 * with + as space and %2B as plus. It also checks that the fragment is ignored, a bare scheme maps
 * to Home, and a fragment-only link gives null.
 */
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
}
