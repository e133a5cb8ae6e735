using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The reply sent to a participant who has just become active: the local raised hand, addressed to them alone.
/// </summary>
public sealed record HandResyncFrame(byte[] Data, DataPublishOptions Options);

public static class HandResync
{
    /// <remarks>
    /// Null unless the participant is active, is somebody other than the local one, and the local hand is up.
    /// </remarks>
    public static HandResyncFrame? Frame(
        ParticipantState state,
        string? identity,
        string? localIdentity,
        bool isHandRaised)
    {
        if (state != ParticipantState.Active
            || !isHandRaised
            || string.IsNullOrEmpty(identity)
            || identity == localIdentity)
        {
            return null;
        }

        var payload = new PresencePayload.Hand(true).Encoded();
        // The destination list holds only the new participant's identity.
        var options = new DataPublishOptions([identity], null, true);

        return new HandResyncFrame(payload, options);
    }
}
