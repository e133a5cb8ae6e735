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
    private async Task RepublishIfNeededAsync((bool Microphone, bool Camera) inputs)
    {
        // The room is asked what it carries now, so an input that survived the reconnect is not
        // set again.
        var local = _room.LocalParticipant;
        if (inputs.Microphone && !local.IsMicrophoneEnabled())
            await Try(() => local.SetMicrophoneAsync(true));
        if (inputs.Camera && !local.IsCameraEnabled())
            await Try(() => SetCameraWithEffectsAsync(true, CameraCaptureOptionsForCall()));
        Refresh();
    }
}

/// <summary>The screen shares a rejoin lets this member keep.</summary>
public static class ShareTickets
{
    /// <summary>Stops the shares the rejoin gave no ticket to; without tickets, every share is kept.</summary>
    public static void ReplaceTickets(this ScreenSharePublisher sharing, IReadOnlyList<string>? shareIds)
    {
        // Null and empty differ here: null returns before Reconcile is asked, while an empty set
        // is still handed to it.
        if (shareIds is null) return;
        // Each stop's task is discarded, so the loop never waits on one stop before the next, and
        // a failing stop is not observed here.
        foreach (var revoked in sharing.Reconcile(shareIds.ToHashSet(StringComparer.Ordinal)))
            _ = sharing.StopAsync(revoked);
    }
}
