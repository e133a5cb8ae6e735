// Stands in for LiveKit's SDK and server: the options a room, a publication and a data packet
// take, and the arguments of the room's events.
using LiveKit.Proto;

namespace LiveKit.Rtc;

public sealed class RoomOptions
{
    public bool AutoSubscribe { get; set; } = true;
    public bool AdaptiveStream { get; set; }
    public bool Dynacast { get; set; }
}

public sealed class AudioEncodingOptions
{
    public uint MaxBitrate { get; set; }
}

public sealed class VideoEncodingOptions
{
    public uint MaxBitrate { get; set; }
    public uint MaxFramerate { get; set; }
}

public sealed class TrackPublishOptions
{
    public TrackSource Source { get; set; }
    public bool Simulcast { get; set; }
    public Proto.VideoCodec? VideoCodec { get; set; }
    public VideoEncodingOptions? VideoEncoding { get; set; }
    public AudioEncodingOptions? AudioEncoding { get; set; }
    public Proto.DegradationPreference? DegradationPreference { get; set; }
    public bool Dtx { get; set; }
    public bool Red { get; set; }
}

public sealed class DataPublishOptions
{
    public bool Reliable { get; set; }
    public string? Topic { get; set; }

    /// <summary>Null or empty: everyone else in the room.</summary>
    public string[]? DestinationIdentities { get; set; }
}

/// <summary>Statistics of the two directions of a connection.</summary>
public sealed class RtcStats
{
    public List<Proto.RtcStats> PublisherStats { get; } = [];
    public List<Proto.RtcStats> SubscriberStats { get; } = [];
}

public sealed class DataReceivedEventArgs(byte[] data, DataPacketKind kind, Participant? participant, string? topic) : EventArgs
{
    public byte[] Data { get; } = data;
    public DataPacketKind Kind { get; } = kind;

    /// <summary>Null when the server sent it.</summary>
    public Participant? Participant { get; } = participant;
    public string? Topic { get; } = topic;
}

public sealed class ActiveSpeakersChangedEventArgs(IReadOnlyList<Participant> speakers) : EventArgs
{
    public IReadOnlyList<Participant> Speakers { get; } = speakers;
}

public sealed class ConnectionQualityChangedEventArgs(Participant participant, ConnectionQuality quality) : EventArgs
{
    public Participant Participant { get; } = participant;
    public ConnectionQuality Quality { get; } = quality;
}

public sealed class ParticipantAttributesChangedEventArgs(Participant participant) : EventArgs
{
    public Participant Participant { get; } = participant;
}

public sealed class TrackPublishedEventArgs(RemoteParticipant participant, RemoteTrackPublication publication) : EventArgs
{
    public RemoteParticipant Participant { get; } = participant;
    public RemoteTrackPublication Publication { get; } = publication;
}

public sealed class TrackSubscribedEventArgs(RemoteParticipant participant, RemoteTrack track, RemoteTrackPublication publication) : EventArgs
{
    public RemoteParticipant Participant { get; } = participant;
    public RemoteTrack Track { get; } = track;
    public RemoteTrackPublication Publication { get; } = publication;
}

public sealed class TrackMutedEventArgs(Participant participant, TrackPublication publication) : EventArgs
{
    public Participant Participant { get; } = participant;
    public TrackPublication Publication { get; } = publication;
}

public sealed class LocalTrackPublishedEventArgs(LocalTrackPublication publication) : EventArgs
{
    public LocalTrackPublication Publication { get; } = publication;
}

/// <summary>A local track published again under a new SID after the connection was rebuilt.</summary>
public sealed class LocalTrackRepublishedEventArgs(string? previousSid, LocalTrackPublication publication) : EventArgs
{
    public string? PreviousSid { get; } = previousSid;
    public LocalTrackPublication Publication { get; } = publication;
}
