using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// A track another participant publishes. Subscription is the caller's choice — each
/// one costs the connection that forwards it — so <see cref="IsSubscribed"/> reads the
/// binding rather than guessing.
/// </summary>
internal sealed class RemotePublication(LiveKitRoom room, global::LiveKit.Rtc.RemoteTrackPublication native) : IRemoteTrackPublication
{
    internal global::LiveKit.Rtc.RemoteTrackPublication Native { get; } = native;

    /// <summary>
    /// A null Sid is reported as "".
    /// </summary>
    public string Sid => Native.Sid ?? "";

    public string Name => Native.Name ?? "";

    public TrackSource Source => PublishSettings.Source(Native.Source);

    public bool IsMuted => Native.IsMuted;

    public ITrack? Track => room.Wrap(Native.Track, this);

    public bool IsSubscribed => Native.IsSubscribed;

    public Task SetSubscribedAsync(bool subscribed)
    {
        // The returned task completes at once and does not wait for the subscription to change.
        Native.SetSubscribed(subscribed);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Null unless both sides are positive. A width of 0 gives null.
    /// </summary>
    internal VideoDimensions? Dimensions =>
        Native.Width is > 0 and var width && Native.Height is > 0 and var height
            ? new VideoDimensions((int)width, (int)height) : null;
}
