/*
 * Integration tests that drive two call clients from CallParts through a locked room's knocking, a
 * dropped connection, device and audio controls, and actions on one participant. Each test starts
 * its clients, performs actions on the UI dispatcher through OnUiAsync, and then polls with
 * EventuallyAsync until the other client reports the change. The clients are held with await
 * using, so each test disposes them when it ends.
 */
using LiveKit.Server;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>The waiting room, reconnecting, devices, deafen, push-to-talk and the participant menu.</summary>
public sealed class CallsRoomTests
{
    [Fact]
    public async Task KnockOnALockedRoomIsDeniedThenLetIn()
    {
        // Both clients use one server. The knock flow needs a host who is already connected and a
        // second user who starts outside the room.
        await using var ana = await CallParts.StartAsync(7);
        await using var ben = await CallParts.StartAsync(8);
        var roomId = await ana.NewRoomAsync("C3");
        // Ben's room list is reloaded after the room is created on Ana's side.
        await ben.App.Workspaces.ReloadRoomsAsync();
        await ana.JoinAsync(roomId);
        // Ana locks the room only after her session reports Connected.
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        await ana.OnUiAsync(() => ana.Call.SetLockedAsync(true));

        await ben.JoinAsync(roomId);
        // With the room locked, Ben's join stops in Knocking instead of Connected. Ana then sees
        // exactly one knock and plays the knock sound.
        await EventuallyAsync(() => ben.Call.CurrentState is CallSession.State.Knocking);
        await EventuallyAsync(() => ana.Call.VisibleKnocks.Count == 1);
        await EventuallyAsync(() => ana.Sounds.Played.Contains("knock"));
        // The knock is denied by the knocker's user id. Ben stays in Knocking, now with the Denied
        // answer, so a denial does not end his attempt.
        await ana.OnUiAsync(() => ana.Call.AnswerKnock(ana.Call.VisibleKnocks[0].UserId, false));
        await EventuallyAsync(() => ben.Call.CurrentState is CallSession.State.Knocking { Answer: CallSession.KnockAnswer.Denied });

        // KnockAgain raises a new knock on Ana's side. LetEveryoneIn admits it without naming a
        // user, and afterwards Ana counts two participants.
        await ben.OnUiAsync(() => ben.Call.KnockAgain());
        await EventuallyAsync(() => ana.Call.VisibleKnocks.Count == 1);
        await ana.OnUiAsync(() => ana.Call.LetEveryoneIn());
        await EventuallyAsync(() => ben.Call.CurrentState is CallSession.State.Connected && ana.Call.Participants.Count == 2);
        // Once Ben is admitted, his own list of visible knocks stays empty.
        Assert.Empty(ben.Call.VisibleKnocks);
    }

    [Fact]
    public async Task ADroppedConnectionRejoinsAndPublishesAgain()
    {
        // BothInARoomAsync returns both clients already in the room. The discard variables below
        // only tie their disposal to this test.
        var (ana, ben, roomId) = await CallParts.BothInARoomAsync(9, "C7");
        await using var _ = ana;
        await using var __ = ben;
        // The server uses this grant identity to find the connection to drop, and Ana sees it as
        // Ben's participant id.
        var identity = ben.Call.Grant!.Identity;
        Assert.True(ben.Call.IsMicrophoneEnabled && ben.Call.IsCameraEnabled);

        // DropConnection returns true when it finds and cuts the connection. Reconnecting is
        // looked for in Ben's recorded state history, because his current state may already be
        // back at Connected.
        Assert.True(LiveKitServer.DropConnection(roomId, identity));
        await EventuallyAsync(() => ben.States.Any(state => state is CallSession.State.Reconnecting));
        await EventuallyAsync(() => ben.Call.CurrentState is CallSession.State.Connected);
        // The test waits for IsRejoining to clear so that the rejoin, including publishing again,
        // has finished before it checks Ana's view.
        await EventuallyAsync(() => !ben.Call.IsRejoining);
        // Ben comes back with what he had on before the drop: his microphone and his camera.
        await EventuallyAsync(() => ana.Call.Participants.Any(p => p.Id == identity && p.IsMicrophoneEnabled && p.IsCameraEnabled));
    }

    [Fact]
    public async Task DevicesDeafenAndPushToTalk()
    {
        var (ana, ben, _) = await CallParts.BothInARoomAsync(11, "C8");
        await using var a = ana;
        await using var b = ben;
        var benId = ben.Call.Grant!.Identity;

        // Both devices are turned off. The check is made from Ben's side, where the remote
        // participant shows neither device on, and Ana's local camera device becomes null.
        await ana.OnUiAsync(() => ana.Call.SetMicrophoneAsync(false));
        await ana.OnUiAsync(() => ana.Call.SetCameraAsync(false));
        await EventuallyAsync(() => ben.Call.Participants.Any(p => !p.IsLocal && !p.IsMicrophoneEnabled && !p.IsCameraEnabled));
        Assert.Null(ana.Devices.Camera);
        // The microphone and speaker are chosen while the microphone is off. A new DeviceSettings
        // is then built over a new defaults reader at the same path, which shows that both ids
        // were written to disk.
        await ana.OnUiAsync(() => ana.Call.SelectMicrophoneAsync("mic-2"));
        await ana.OnUiAsync(() => ana.Call.SelectSpeaker("speaker-1"));
        await ana.OnUiAsync(() => ana.Call.SetMicrophoneAsync(true));
        Assert.True(ana.Call.IsMicrophoneEnabled);
        var stored = new DeviceSettings(new Taltenor.Core.Preferences.TaltenorDefaults(ana.App.DefaultsPath));
        Assert.Equal(("mic-2", "speaker-1"), (stored.MicrophoneId, stored.SpeakerId));

        // Ana is not in Ben's physical room ("I'm in a different room"), so she hears him.
        await ana.OnUiAsync(() => ana.Call.LeaveRoomHandling());
        var heard = false;
        ana.Devices.Rendered += (samples, _, _) => heard = samples.ContainsAnyExcept((short)0);
        // Each poll pushes 480 samples of the constant 8000 into Ben's microphone callback. It
        // then reports whether any nonzero sample has reached Ana's rendered output. The ?. skips
        // the push while that callback is null.
        bool BenHeard() { ben.Devices.Microphone?.Invoke(Enumerable.Repeat((short)8000, 480).ToArray(), 480); return heard; }
        await EventuallyAsync(BenHeard);
        // Deafening turns Ana's microphone off and reads Ben's volume as 0. Undeafening turns the
        // microphone back on and his volume back to 1.
        await ana.OnUiAsync(() => ana.Call.SetDeafenedAsync(true));
        Assert.False(ana.Call.IsMicrophoneEnabled);
        Assert.Equal(0d, ana.Call.Volume(benId));
        await ana.OnUiAsync(() => ana.Call.SetDeafenedAsync(false));
        Assert.True(ana.Call.IsMicrophoneEnabled);
        Assert.Equal(1d, ana.Call.Volume(benId));
        // The flag is reset before polling again, so only audio rendered after undeafening counts.
        heard = false;
        await EventuallyAsync(BenHeard); // his volume was never set: it comes back to the default

        // Push-to-talk is pressed while the microphone is off, so Ben sees it turn on. The release
        // turns it off again.
        await ana.OnUiAsync(() => ana.Call.SetMicrophoneAsync(false));
        await ana.OnUiAsync(() => ana.Call.SetPushToTalkAsync(true));
        await EventuallyAsync(() => ben.Call.Participants.Any(p => !p.IsLocal && p.IsMicrophoneEnabled));
        await ana.OnUiAsync(() => ana.Call.SetPushToTalkAsync(false));
        await EventuallyAsync(() => ben.Call.Participants.Any(p => !p.IsLocal && !p.IsMicrophoneEnabled));
        // Releasing push-to-talk gives back the microphone as it was before the press.
        await ana.OnUiAsync(() => ana.Call.SetMicrophoneAsync(true));
        // This time the microphone was on before the press, so it must still be on after the
        // release.
        await ana.OnUiAsync(() => ana.Call.SetPushToTalkAsync(true));
        await ana.OnUiAsync(() => ana.Call.SetPushToTalkAsync(false));
        Assert.True(ana.Call.IsMicrophoneEnabled);
    }

    [Fact]
    public async Task CamerasListedAndALostMicrophoneNoticedInTheChosenLanguage()
    {
        await using var ana = await CallParts.StartAsync(3);
        // The device source lists exactly one camera, with the id cam-1.
        Assert.Equal(["cam-1"], ana.Call.Devices.Cameras.Select(camera => camera.Id));
        // The chosen microphone is stored as the selection for its device kind before any call is
        // joined.
        await ana.OnUiAsync(() => ana.Call.SelectMicrophoneAsync("mic-2"));
        Assert.Equal("mic-2", ana.Call.DeviceSettings.Selection(DeviceKind.Microphone));
        await ana.JoinAsync(await ana.NewRoomAsync("C8-lost"));
        // The language is switched before the device is lost, so the notice is built in German.
        ana.L.Use(AppLanguage.De);

        // Losing the selected microphone clears its stored selection and sets DeviceNotice. The
        // notice arrives asynchronously, so the test waits for it.
        ana.Devices.Lose(DeviceKind.Microphone, "mic-2");
        await EventuallyAsync(() => ana.Call.DeviceNotice != null);
        Assert.Null(ana.Call.DeviceSettings.Selection(DeviceKind.Microphone));
        Assert.StartsWith("Dieses Mikrofon ist nicht mehr verbunden", ana.Call.DeviceNotice);
    }

    [Fact]
    public async Task VolumeHiddenVideoAndMuteForAll()
    {
        var (ana, ben, roomId) = await CallParts.BothInARoomAsync(13, "C11");
        await using var a = ana;
        await using var b = ben;
        var benId = ben.Call.Grant!.Identity;
        // Each call reads Ben's entry from Ana's participant list again, so every poll sees
        // current values.
        CallParticipant Ben() => ana.Call.Participants.Single(p => p.Id == benId);

        // Volume and hidden video are Ana's local settings for Ben. Both are set in one UI call
        // and read back from Ana's view of him.
        await ana.OnUiAsync(() => { ana.Call.SetVolume(0.5, benId); ana.Call.ToggleHiddenVideo(benId); });
        await EventuallyAsync(() => Ben().Volume == 0.5 && Ben().IsVideoLocallyHidden);

        // The server takes "mute for all" from someone it knows is in the call.
        await EventuallyAsync(() => ana.App.Presence.Store.OccupantCount(roomId) == 2);
        // Muting Ben for all turns his own microphone off and shows the badge in Ana's view of
        // him.
        await ana.OnUiAsync(() => ana.Call.MuteForAll(benId));
        await EventuallyAsync(() => !ben.Call.IsMicrophoneEnabled && Ben().ShowsMutedForAllBadge);
        // Turning it back on makes the mark stale, and it is cleared.
        await ben.OnUiAsync(() => ben.Call.SetMicrophoneAsync(true));
        // Ana's view confirms it: IsMutedForAll clears once Ben's microphone is reported on.
        await EventuallyAsync(() => Ben().IsMicrophoneEnabled && !Ben().IsMutedForAll);
    }
}
