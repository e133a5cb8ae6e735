using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Sharing;

namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    /// <summary>How long a reconnect may take before the call is left instead.</summary>
    private static readonly TimeSpan FallbackTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The leave a reconnect that took too long started; null while there is none.</summary>
    private Task<bool>? _fallbackInFlight;

    /// <summary>
    /// After a reconnect, publishes again what this member had on but the room no longer carries:
    /// a reconnect that rebuilt the connection can come back without our microphone or camera.
    /// </summary>
    private async Task RepublishIfNeededAsync()
    {
        var local = _room.LocalParticipant;
        if (IsMicrophoneEnabled && !local.IsMicrophoneEnabled())
            await Try(() => local.SetMicrophoneAsync(true));
        if (IsCameraEnabled && !local.IsCameraEnabled())
            await Try(() => SetCameraWithEffectsAsync(true, CameraCaptureOptionsForCall()));
        Refresh();
    }
}

/// <summary>The server's side of a rejoin.</summary>
public static class RejoinAPI
{
    /// <summary>
    /// Whether the room is still there to rejoin. Only the server saying it is gone (404, 410) is a
    /// no: any other failure can't tell, and a meeting is not abandoned over it.
    /// </summary>
    public static async Task<bool> ConfirmRoomAsync(this WorkspacesAPI api, string roomId)
    {
        try
        {
            await api.RoomAsync(roomId);
            return true;
        }
        catch (APIError error) when (error.Status is 404 or 410)
        {
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// The screen shares this member may go on publishing after a rejoin, by share id; null when the
    /// server did not say, in which case the shares held are kept.
    /// </summary>
    public static async Task<IReadOnlyList<string>?> PublishingTicketsAsync(this WorkspacesAPI api)
    {
        try
        {
            return await api.Api.Send<ValueList<string>>("GET", "/me/publishing-tickets", null, await api.AccessToken());
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Forgets the shares the rejoin gave no ticket to; without tickets, every share is kept.</summary>
    public static void ReplaceTickets(this ScreenSharePublisher sharing, IReadOnlyList<string>? shareIds)
    {
        if (shareIds is null) return;
        sharing.Reconcile(shareIds.ToHashSet(StringComparer.Ordinal));
    }
}
