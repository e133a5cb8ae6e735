using LiveKit.Rtc;

namespace Taltenor.LiveKit;

/// <summary>
/// Which kind of media a native publication carries.
/// </summary>
internal static class TrackKinds
{
    /// <summary>
    /// A publication of any other kind is neither audio nor video.
    /// </summary>
    public static bool IsAudio(TrackPublication publication) => publication.Kind == global::LiveKit.Proto.TrackKind.KindAudio;

    public static bool IsVideo(TrackPublication publication) => publication.Kind == global::LiveKit.Proto.TrackKind.KindVideo;
}
