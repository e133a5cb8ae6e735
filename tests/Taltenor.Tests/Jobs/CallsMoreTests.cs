using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Island;
using Taltenor.Core.APIClient;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>C13–C18: camera effects, the bubble shot and the rest of the call's extras.</summary>
public sealed class CallsMoreTests
{
    [Fact]
    public async Task C17_AFilterPickedInTheCallIsSavedAndAppliedAtTheNextStart()
    {
        await using (var ana = await CallParts.StartAsync(17))
        {
            var picked = CameraFilters.Next(ana.Call.PendingCameraEffects.Filter);
            ana.Call.CycleOwnFilter();
            Assert.Equal(picked, ana.Call.PendingCameraEffects.Filter);
            await EventuallyAsync(() => SavedFilter(ana) == picked);
            await using var again = await CallParts.StartAsync(17);
            Assert.Equal(picked, again.Preferences.Preferences.CameraEffects.Filter);
            Assert.Equal(picked, again.Call.PendingCameraEffects.Filter);
            again.Call.SetOwnFilter(CameraFilter.Natural);
            await EventuallyAsync(() => again.Preferences.Preferences.CameraEffects.Filter == CameraFilter.Natural);
        }
    }

    private static CameraFilter SavedFilter(CallParts parts)
    {
        var store = new PreferencesStore(new PreferencesAPI(parts.App.Client, parts.App.Session.AccessTokenForRequestAsync));
        store.LoadAsync().GetAwaiter().GetResult();
        return store.Preferences.CameraEffects.Filter;
    }

    [Fact]
    public async Task C18_TheBubbleShotBecomesMyAvatar()
    {
        await using var ana = await CallParts.StartAsync(19);
        var roomId = await ana.NewRoomAsync("C18");
        await ana.JoinAsync(roomId);
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        await ana.Call.SetCameraAsync(true);
        var before = ana.App.Session.User?.AvatarUrl;

        ana.Call.StartShot();
        await EventuallyAsync(() => ana.Call.Shot is BubbleShotState.Review);
        ana.Call.AcceptShot();
        await EventuallyAsync(() => ana.App.Session.User?.AvatarUrl is { } url && url != before);
        await EventuallyAsync(() => ana.Call.LocalAvatarKey == ana.App.Session.User!.AvatarUrl);
    }

    [Fact]
    public async Task C13_TheFloatingPanelIsRememberedAndLockingRedrawsIt()
    {
        await using var ana = await CallParts.StartAsync(17);
        new CallViewPreference(ana.App.Defaults).Mode = CallViewMode.FloatingPanel;
        Assert.Equal(CallViewMode.FloatingPanel, new CallViewPreference(new TaltenorDefaults(ana.App.DefaultsPath)).Mode);
        new CallViewPreference(ana.App.Defaults).Mode = CallViewMode.Window;

        var changed = new List<string?>();
        ana.Call.PropertyChanged += (_, args) => changed.Add(args.PropertyName);
        ana.Call.IsFloatingLocked = true;
        Assert.Contains(nameof(CallSession.FloatingTiles), changed);
        Assert.True(ana.Call.IsFloatingLocked);
    }

    [Fact]
    public async Task C14_ATimerInTheRoomMetadataFrontsTheIsland()
    {
        await using var ana = await CallParts.StartAsync(17);
        await ana.JoinAsync(await ana.NewRoomAsync("C14"));
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        Assert.IsType<EventStartOutcome.Started>(await ana.Call.StartTimerAsync(120_000));
        await EventuallyAsync(() => ana.Call.SharedRoomEvents.OfType<RoomEvent.Timer>().Any());

        var events = ana.Call.SharedRoomEvents;
        var island = new IslandModel(IslandFront.Surface.Floating);
        island.Sync(events, ana.Call.Grant!.Identity, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var (front, queued, _) = island.Layout(events);
        Assert.IsType<RoomEvent.Timer>(front);
        Assert.Empty(queued);
    }

    [Fact]
    public async Task C12_ASpokenPhraseIsPlayedOnTheOtherSide()
    {
        await using var ana = await CallParts.StartAsync(17);
        await using var ben = await CallParts.StartAsync(18);
        var roomId = await ana.NewRoomAsync("C12p");
        await ben.App.Workspaces.ReloadRoomsAsync();
        await ana.JoinAsync(roomId);
        await ben.JoinAsync(roomId);
        await EventuallyAsync(() => ana.Call.Participants.Count == 2 && ben.Call.Participants.Count == 2);
        var (language, voice) = ana.Call.PhraseVoice();
        var clip = Phrase.Yes.ClipName(language, voice);

        // The host's clips never finish, so the call is not awaited past its publishing.
        _ = ana.Call.SayPhraseAsync(Phrase.Yes);
        await EventuallyAsync(() => ben.Sounds.Played.Contains(clip));
        Assert.Contains(clip, ana.Sounds.Played);
    }
}
