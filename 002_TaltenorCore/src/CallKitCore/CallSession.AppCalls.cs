namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession
{
    /// <summary>Turns the drawing tool on or off (the dock's draw button).</summary>
    public void SetDrawingEnabled(bool enabled) => IsDrawingEnabled = enabled;

    /// <summary>
    /// The LiveKit room's SID once the server has assigned it, waiting up to <paramref name="waitingUpTo"/>
    /// seconds; null when it never came.
    /// </summary>
    public Task<string?> LivekitRoomSidAsync(double waitingUpTo) => WaitForRoomSidAsync(waitingUpTo, CancellationToken.None);
}
