using Taltenor.Core.SmartRoomAudio;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>Smart Room Audio between two seats of one room, over LK topic <c>smart-room-audio</c>.</summary>
public sealed class SmartRoomAudioJobTests
{
    /// <summary>
    /// Counts as open only when the capture post-processing delegate is a RoomMicGate reporting
    /// IsOpen; a null or any other delegate counts as closed.
    /// </summary>
    private static bool MicOpen(CallParts parts) =>
        parts.LiveKit.AudioManager.CapturePostProcessingDelegate is RoomMicGate { IsOpen: true };

    [Fact]
    public async Task RoomMatesShareOneMicTheSpeakerTakesItAndADifferentRoomReleasesBoth()
    {
        var (ana, ben, roomId) = await CallParts.BothInARoomAsync(21, "C16");
        await using var _ = ana;
        await using var __ = ben;

        // Both on speakers in one network: the device-state and ping messages make them room-mates,
        // the lower identity plays the room's audio and holds its microphone, the other is warned.
        var (host, guest) = string.CompareOrdinal(ana.Call.Grant!.Identity, ben.Call.Grant!.Identity) < 0 ? (ana, ben) : (ben, ana);
        await EventuallyAsync(() => host.Call.SameRoomWarning == SameRoomWarning.UseHeadphones
            && guest.Call.SameRoomWarning == SameRoomWarning.AudioElsewhere && MicOpen(host) && !MicOpen(guest) && guest.Devices.RoomTap != null);
        Assert.Equal(host.Call.Participants.Single(p => p.IsLocal).DisplayName, guest.Call.SameRoomPeerName);

        // The guest speaks at their microphone: their mic-claim takes the room's microphone from the host.
        var voice = Enumerable.Range(0, 48_000).Select(i => 0.3f * MathF.Sin(i * 0.05f)).ToArray();
        guest.Devices.RoomTap!(voice, new RoomAudioFormat(48_000, 1));
        await EventuallyAsync(() => MicOpen(guest) && !MicOpen(host));

        // "I'm in a different room": the co-location-deny reaches the host, and neither is warned or gated.
        await guest.OnUiAsync(() => guest.Call.LeaveRoomHandling());
        // After the deny, both gates report open again, not removed: MicOpen needs a RoomMicGate
        // on both sides.
        await EventuallyAsync(() => host.Call.SmartRoomAudio.CoLocated.Count == 0 && host.Call.SameRoomWarning is null
            && guest.Call.SameRoomWarning is null && MicOpen(host) && MicOpen(guest));
    }
}
