/*
 * Checks that one Localization object serves keys, formatted strings and counted plurals in
 * whichever AppLanguage was last passed to Use, switching in place between English, German and
 * Russian. It also pins the result for a missing key and the plural choice when no language is
 * picked.
 */
using Taltenor.Core.Preferences;
using Xunit;

namespace Taltenor.Tests.Strings;

public class LocalizationTests
{
    [Fact]
    public void Keys_are_served_in_the_picked_language_with_its_plurals()
    {
        // As AppDelegate makes it; the account's pick then arrives through Use.
        var l = new Localization();

        // Use switches the same instance, so every later lookup follows the last language given;
        // no new Localization is made per language.
        l.Use(AppLanguage.En);
        Assert.Equal("Welcome back", l["auth.login.title"]);
        Assert.Equal("You voted", l["room.poll.youVoted"]);
        Assert.Equal("Nobody has answered", l["workspace.roomCard.knockUnanswered"]);
        Assert.Equal("Leave the meeting", l["windowsApp.tray.leaveMeeting"]);
        Assert.Equal("Joining Standup…", l.Format("macApp.menu.joining", "Standup"));
        Assert.Equal("3 people waiting", l.FormatCount("invitePeople.waitingBadge", 3));
        Assert.Equal("Previous page", l["workspace.overview.previousPage"]);
        Assert.Equal("Next page", l["workspace.overview.nextPage"]);
        Assert.Equal("New workspace", l["workspace.sidebar.newWorkspace"]);
        Assert.Equal("Only your own view is flipped; others see your video as it is.", l["settings.video.mirrorHint"]);

        l.Use(AppLanguage.De);
        Assert.Equal("Willkommen zurück", l["auth.login.title"]);
        Assert.Equal("Du hast abgestimmt", l["room.poll.youVoted"]);
        Assert.Equal("Dunkel", l["settings.profile.themeDark"]);
        Assert.Equal("Meeting verlassen", l["windowsApp.tray.leaveMeeting"]);
        Assert.Equal("Nur deine eigene Ansicht wird gespiegelt; andere sehen dein Video unverändert.", l["settings.video.mirrorHint"]);

        l.Use(AppLanguage.Ru);
        Assert.Equal("С возвращением", l["auth.login.title"]);
        Assert.Equal("Вы проголосовали", l["room.poll.youVoted"]);
        Assert.Equal("Покинуть встречу", l["windowsApp.tray.leaveMeeting"]);
        // Russian counts choose among several forms: 1 takes the singular form, 3 the few form and
        // 5 the many form, as these three assertions show.
        Assert.Equal("1 человек ждёт", l.FormatCount("invitePeople.waitingBadge", 1));
        Assert.Equal("3 человека ждут", l.FormatCount("invitePeople.waitingBadge", 3));
        Assert.Equal("5 человек ждут", l.FormatCount("invitePeople.waitingBadge", 5));
        // 21 ends in 1 but not 11, so it takes the same form as 1, not the many form used for 5.
        Assert.Equal("21 файл", l.FormatCount("chat.figma.manyFiles", 21));
        // With no pick, the plural follows the language of the text served, not the regional format's.
        var system = new Localization(null, () => System.Globalization.CultureInfo.GetCultureInfo("ru-RU"), () => System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        Assert.Equal("3 человека ждут", system.FormatCount("invitePeople.waitingBadge", 3));

        // A key with no entry comes back as the key itself instead of an empty string.
        Assert.Equal("room.nothing.here", l["room.nothing.here"]);
    }
}
