/*
 * Checks that a quoted link among other launch arguments is found, and that it keeps the window
 * from opening at launch. A plain launch opens the window, and a protocol activation with null
 * arguments does not.
 */
using Taltenor.Core.App;
using Xunit;

namespace Taltenor.Tests;

public class AppLaunchTests
{
    [Fact]
    public void A_link_in_the_launch_arguments_is_followed_instead_of_opening_the_window()
    {
        const string args = "--flag \"taltenor://r/acme/standup\"";

        Assert.Equal("taltenor://r/acme/standup", AppLaunch.LinkIn(args));
        Assert.False(AppLaunch.OpensWindowAtLaunch(AppLaunch.Kind.Launch, args));
        Assert.True(AppLaunch.OpensWindowAtLaunch(AppLaunch.Kind.Launch, "--minimised"));
        Assert.False(AppLaunch.OpensWindowAtLaunch(AppLaunch.Kind.Protocol, null));
    }
}
