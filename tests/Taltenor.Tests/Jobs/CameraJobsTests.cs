/*
 * Tests that a camera filter picked in a call or in settings ends up both in the saved preferences
 * and in the call's pending camera effects. Filters advance with Next, and CycleOwnFilter moves
 * the call's filter one step, and that step is then found saved. A bubble shot that goes from Idle
 * through Review to acceptance must replace the user's avatar.
 */
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>Camera effects saved with the preferences and applied to the call, and the bubble shot made the avatar, through CallParts.</summary>
public sealed class CameraJobsTests
{
    [Fact]
    public async Task AFilterPickedInTheCallIsSavedAndAppliedAtTheNextStart()
    {
        // Declared outside the using block, so the value picked in the first run can still be
        // compared after that client is disposed.
        CameraFilter picked;
        await using (var ana = await CallParts.StartAsync(23))
        {
            await ana.JoinAsync(await ana.NewRoomAsync("C17"));
            await EventuallyAsync(() => ana.Call.IsCameraEnabled);
            // Next is computed before cycling, so picked is the filter one step after the starting
            // one.
            picked = ana.Call.PendingCameraEffects.Filter.Next();

            await ana.OnUiAsync(() => ana.Call.CycleOwnFilter());
            Assert.Equal(picked, ana.Call.PendingCameraEffects.Filter);
            var server = ana.App.Server.State;
            await EventuallyAsync(() =>
            {
                // The server's user records are read under its gate lock. The poll waits until the
                // stored cameraEffects.filter equals picked's raw value, because the save
                // completes asynchronously.
                using (server.Gate.EnterScope())
                    return (string?)server.Users.Values.Single(u => u.Email == "call23@taltenor.test")
                        .Preferences["cameraEffects"]?["filter"] == picked.RawValue();
            });
        }

        // The first client is disposed, and a second start with the same argument must load the
        // saved filter as the pending one.
        await using var again = await CallParts.StartAsync(23);
        Assert.Equal(picked, again.Call.PendingCameraEffects.Filter);
    }

    [Fact]
    public async Task AFilterPickedInSettingsIsWornByTheRunningCallAndTheOwnTileCyclesOnFromIt()
    {
        await using var ana = await CallParts.StartAsync(26);
        var picked = ana.Call.PendingCameraEffects.Filter.Next();

        // CameraCards.Save: the pick is saved to the preferences, and the saved effects applied to the call.
        var saving = ana.Preferences.UpdateAsync(p => p with { CameraEffects = p.CameraEffects with { Filter = picked } });
        // The saved effects are applied to the call before the save task is awaited. The assertion
        // runs only after both have finished.
        await ana.OnUiAsync(() => ana.Call.ApplyCameraEffects(ana.Preferences.Preferences.CameraEffects));
        await saving;
        Assert.Equal(picked, ana.Call.PendingCameraEffects.Filter);

        // Cycling from the own tile starts at the filter set in settings and writes the next one
        // to the preferences.
        await ana.OnUiAsync(() => ana.Call.CycleOwnFilter());
        Assert.Equal(picked.Next(), ana.Preferences.Preferences.CameraEffects.Filter);
    }

    [Fact]
    public async Task ABubbleShotAcceptedInTheCallBecomesTheAvatar()
    {
        await using var ana = await CallParts.StartAsync(25);
        Assert.IsType<BubbleShotState.Idle>(ana.Call.Shot);
        await ana.JoinAsync(await ana.NewRoomAsync("C18"));
        await EventuallyAsync(() => ana.Call.IsCameraEnabled && ana.Devices.Camera != null);
        var before = ana.App.Session.User?.AvatarUrl;

        await ana.OnUiAsync(() => ana.Call.StartShot());
        // The shot must reach Review with saving finished before it can be accepted. Acceptance
        // returns it to Idle.
        await EventuallyAsync(() => ana.Call.Shot is BubbleShotState.Review { IsSaving: false });
        await ana.OnUiAsync(() => ana.Call.AcceptShot());
        await EventuallyAsync(() => ana.Call.Shot is BubbleShotState.Idle);

        // Refreshing the user reads the avatar URL from the server. That URL must differ from the
        // one before and match the call's local avatar key.
        await ana.App.Session.RefreshUserAsync();
        var after = ana.App.Session.User?.AvatarUrl;
        Assert.NotNull(after);
        Assert.NotEqual(before, after);
        Assert.Equal(after, ana.Call.LocalAvatarKey);
    }
}
