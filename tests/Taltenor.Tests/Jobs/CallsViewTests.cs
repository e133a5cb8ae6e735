using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Island;
using Taltenor.Media.Audio;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>The call's view, its island and the music while alone.</summary>
public sealed class CallsViewTests
{
    [Fact]
    public async Task TheLastCallViewIsKeptAndTheTrayLocksTheFloatingPanel()
    {
        await using var ana = await CallParts.StartAsync(17);
        // AppDelegate.SwitchTo keeps the view for the next call, and a relaunch reads it back.
        new CallViewPreference(ana.App.Defaults).Mode = CallViewMode.FloatingPanel;
        // A new TaltenorDefaults on the same path proves the mode reached the file.
        Assert.Equal(CallViewMode.FloatingPanel, new CallViewPreference(new TaltenorDefaults(ana.App.DefaultsPath)).Mode);
        new CallViewPreference(ana.App.Defaults).Mode = CallViewMode.Main;
        Assert.Equal(CallViewMode.Main, new CallViewPreference(new TaltenorDefaults(ana.App.DefaultsPath)).Mode);
        // The floating panel snaps to the top anchors near the work area's top (y-down), to the bottom ones near its bottom.
        var area = new CGRect(0, 0, 1000, 1000);
        // For a 1000-high area the top anchor centres at y 120 and the bottom one at 880, which is
        // 120 from each edge.
        Assert.Equal(120, SnapAnchor.TopCentre.Centre(area).Y, 6);
        Assert.Equal(880, SnapAnchor.BottomCentre.Centre(area).Y, 6);

        await ana.JoinAsync(await ana.NewRoomAsync("C13"));
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        // The tray's item runs AppDelegate.SetFloatingLocked(!IsFloatingLocked) and then reads "Unlock view".
        var actions = new MenuBarActions { ToggleFloatingLock = () => ana.Call.IsFloatingLocked = !ana.Call.IsFloatingLocked };
        var l = new Localization(AppLanguage.En);
        // The item is found under either title, because its title flips with the lock state.
        TaltenorMenuItem LockItem() => MenuBarMenu.Build(MenuBarSnapshot.Read(ana.App.Session, ana.App.Workspaces, ana.App.Presence,
            ana.Call, ana.Preferences, null, new NoUpdater()), actions, l).Single(item => item.Title == l["macApp.menu.lockView"] || item.Title == l["macApp.menu.unlockView"]);

        LockItem().Action!.Invoke();
        Assert.True(ana.Call.IsFloatingLocked);
        Assert.Equal(l["macApp.menu.unlockView"], LockItem().Title);
        LockItem().Action!.Invoke();
        Assert.False(ana.Call.IsFloatingLocked);
    }

    [Fact]
    public async Task TheIslandFrontsTheRoomsEventsFromItsMetadata()
    {
        var (ana, ben, _) = await CallParts.BothInARoomAsync(19, "C14");
        await using var a = ana;
        await using var b = ben;
        // Ben's call window, synced as IslandView.Sync does.
        var island = new IslandModel(IslandFront.Surface.Full);
        (RoomEvent? Front, ValueList<RoomEvent> Queued, bool Open) Island()
        {
            // Passing the voted polls lets the island open a poll only for someone who has not
            // voted on it yet.
            island.Sync(ben.Call.IslandEvents, ben.Call.Grant!.Identity, ben.Call.ServerNowMs,
                votedPolls: ben.Call.MyPollVotes.Keys.ToHashSet(StringComparer.Ordinal));
            return island.Layout(ben.Call.IslandEvents);
        }

        // 120_000 ms is a two-minute timer.
        Assert.IsType<EventStartOutcome.Started>(await ana.OnUiAsync(() => ana.Call.StartTimerAsync(120_000)));
        await EventuallyAsync(() => ben.Call.IslandEvents.OfType<RoomEvent.Timer>().Any());
        var (front, queued, open) = Island();
        Assert.IsType<RoomEvent.Timer>(front);
        Assert.Empty(queued);
        // A timer alone is at the front, but the island stays closed.
        Assert.False(open);

        // Someone else's poll comes to the front, open for my vote; the timer waits behind it.
        Assert.IsType<EventStartOutcome.Started>(await ana.OnUiAsync(() => ana.Call.StartPollAsync("Lunch?", ["Yes", "No"])));
        await EventuallyAsync(() => ben.Call.IslandEvents.OfType<RoomEvent.Poll>().Any());
        (front, queued, open) = Island();
        Assert.IsType<RoomEvent.Poll>(front);
        var timer = Assert.IsType<RoomEvent.Timer>(Assert.Single(queued));
        Assert.True(open);

        // Dismissing the queued timer removes it, and the poll stays at the front.
        await ben.OnUiAsync(() => ben.Call.DismissEvent(timer.Id));
        (front, queued, _) = Island();
        Assert.IsType<RoomEvent.Poll>(front);
        Assert.Empty(queued);
    }

    [Fact]
    public async Task AloneInACallTheIdleTrackIsFetchedFromTheWebSite()
    {
        await using var ana = await CallParts.StartAsync(27);
        await ana.JoinAsync(await ana.NewRoomAsync("C15"));
        // Wait for the track to be cached first, so the delay below measures time alone and not
        // the fetch.
        await EventuallyAsync(() => ana.IdleMusicTracks.IsCached(IdleMusicPlayer.Tracks[0]));
        await Task.Delay(IdleMusicPlayer.Delay); // alone this long, the music starts
        await EventuallyAsync(() => ana.Sounds.Played.Contains(IdleMusicPlayer.Tracks[0]));

        // A track the site doesn't have is not cached as empty.
        Assert.False(await ana.IdleMusicTracks.FetchAsync("idle-music-5"));
        Assert.False(ana.IdleMusicTracks.IsCached("idle-music-5"));
    }
}
