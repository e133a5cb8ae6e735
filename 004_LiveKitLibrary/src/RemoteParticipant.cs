/*
 * Adapts a native LiveKit remote participant to the app's participant interface. Identity, name,
 * metadata and attributes are read straight from the native object, and an empty identity becomes
 * null. Speaking state, connection quality and join time are looked up in the owning room by
 * identity. The track lists are rebuilt on every read by filtering the remote publications by
 * kind, sorting them and wrapping each one through the room.
 */
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

internal sealed class RemoteParticipant : IRemoteParticipant
{
    private LiveKitRoom _room;

    public RemoteParticipant(LiveKitRoom room, global::LiveKit.Rtc.RemoteParticipant native)
    {
        _room = room;
        Native = native;
    }

    internal global::LiveKit.Rtc.RemoteParticipant Native { get; }
    public string? Identity => string.IsNullOrEmpty(Native.Identity) == false ? Native.Identity : null;
    public string? Name => Native.Name;
    public string? Metadata => Native.Metadata;
    public IReadOnlyDictionary<string, string> Attributes => Native.Attributes ?? LiveKitRoom.NoAttributes;
    public bool IsSpeaking => _room.IsSpeaking(Identity);
    public ConnectionQuality ConnectionQuality => _room.Quality(Identity);
    public DateTimeOffset? JoinedAt => _room.JoinedAt(Identity);

    /// <summary>
    /// Serves the base interface with the same list that AudioTracks builds.
    /// </summary>
    IReadOnlyList<ITrackPublication> IParticipant.AudioTracks => Publications(TrackKinds.IsAudio);

    public IReadOnlyList<IRemoteTrackPublication> AudioTracks => Publications(TrackKinds.IsAudio);

    public IReadOnlyList<ITrackPublication> VideoTracks => Publications(TrackKinds.IsVideo);
    public bool IsLocal => false;

    /// <summary>
    /// Builds a new list on each call, and a null publication map yields an empty list. Sorting by
    /// sid in ordinal order gives the same sequence on every read of an unchanged set.
    /// </summary>
    private List<RemotePublication> Publications(Func<global::LiveKit.Rtc.TrackPublication, bool> kind) =>
        (Native.TrackPublications?.Values ?? []).OfType<global::LiveKit.Rtc.RemoteTrackPublication>()
            .Where(publication => kind(publication))
            .OrderBy(publication => publication.Sid, StringComparer.Ordinal)
            .Select(publication => _room.Wrap(publication)).ToList();
}
