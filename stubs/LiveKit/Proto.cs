// Stands in for LiveKit's SDK and server: the FFI protocol messages (LiveKit.Proto) that our
// wrapper reads, as plain classes. Only the members 004_LiveKitLibrary uses.
#nullable disable
using Google.Protobuf.Collections;

namespace LiveKit.Proto;

public enum ConnectionQuality { QualityPoor = 0, QualityGood = 1, QualityExcellent = 2, QualityLost = 3 }

public enum ConnectionState { ConnDisconnected = 0, ConnConnected = 1, ConnReconnecting = 2 }

public enum DataPacketKind { KindLossy = 0, KindReliable = 1 }

public enum DisconnectReason
{
    UnknownReason = 0,
    ClientInitiated = 1,
    DuplicateIdentity = 2,
    ServerShutdown = 3,
    ParticipantRemoved = 4,
    RoomDeleted = 5,
}

public enum SimulateScenarioKind { FullReconnect = 6 }

public enum SoxQualityRecipe { SoxrQualityMedium = 2 }

public enum TrackKind { KindUnknown = 0, KindAudio = 1, KindVideo = 2 }

public enum TrackSource
{
    SourceUnknown = 0,
    SourceCamera = 1,
    SourceMicrophone = 2,
    SourceScreenshare = 3,
    SourceScreenshareAudio = 4,
}

public enum VideoBufferType { Rgba = 0, Bgra = 3, I420 = 5, Nv12 = 10 }

public enum VideoCodec { Vp8 = 0, H264 = 1, Av1 = 2, Vp9 = 3, H265 = 4 }

public enum VideoRotation { _0 = 0, _90 = 1, _180 = 2, _270 = 3 }

public enum VideoSourceType { VideoSourceNative = 0 }

public enum DegradationPreference { MaintainFramerate = 0, MaintainResolution = 1, Balanced = 2 }

public enum QualityLimitationReason { None = 0, Cpu = 1, Bandwidth = 2, Other = 3 }

public sealed class ParticipantInfo
{
    private long _joinedAt;

    /// <summary>
    /// These setters store null as given, unlike Google.Protobuf's generated string properties,
    /// which throw ArgumentNullException on null.
    /// </summary>
    public string Sid { get; set; } = "";
    public string Identity { get; set; } = "";
    public string Name { get; set; } = "";
    public string Metadata { get; set; } = "";

    /// <summary>Milliseconds since the Unix epoch.</summary>
    public long JoinedAt
    {
        get => _joinedAt;
        set { _joinedAt = value; HasJoinedAt = true; }
    }

    public bool HasJoinedAt { get; private set; }
}

public sealed class OwnedParticipant
{
    public ParticipantInfo Info { get; set; }
}

public sealed class ParticipantConnected
{
    public OwnedParticipant Info { get; set; }
}

public sealed class ParticipantsUpdated
{
    public RepeatedField<ParticipantInfo> Participants { get; } = new();
}

public sealed class RoomEvent
{
    public ParticipantConnected ParticipantConnected { get; set; }
    public ParticipantsUpdated ParticipantsUpdated { get; set; }
}

public sealed class ConnectCallback
{
    public Types.Result Result { get; set; }

    public static class Types
    {
        public sealed class ParticipantWithTracks
        {
            public OwnedParticipant Participant { get; set; }
        }

        public sealed class Result
        {
            public OwnedParticipant LocalParticipant { get; set; }
            public RepeatedField<ParticipantWithTracks> Participants { get; } = new();
        }
    }
}

/// <summary>An event of the native core; one message of the oneof is set.</summary>
public sealed class FfiEvent
{
    private object _message;

    public MessageOneofCase MessageCase { get; private set; }

    public RoomEvent RoomEvent
    {
        get => _message as RoomEvent;
        set { _message = value; MessageCase = value is null ? MessageOneofCase.None : MessageOneofCase.RoomEvent; }
    }

    public ConnectCallback Connect
    {
        get => _message as ConnectCallback;
        set { _message = value; MessageCase = value is null ? MessageOneofCase.None : MessageOneofCase.Connect; }
    }

    public enum MessageOneofCase { None = 0, RoomEvent = 1, Connect = 5 }
}

public sealed class FfiOwnedHandle
{
    public ulong Id { get; set; }
}

public sealed class VideoSourceResolution
{
    public uint Width { get; set; }
    public uint Height { get; set; }
}

public sealed class NewVideoSourceRequest
{
    public VideoSourceType Type { get; set; }
    public VideoSourceResolution Resolution { get; set; }
    public bool IsScreencast { get; set; }
}

public sealed class OwnedVideoSource
{
    public FfiOwnedHandle Handle { get; set; }
}

public sealed class NewVideoSourceResponse
{
    public OwnedVideoSource Source { get; set; }
}

public sealed class FfiRequest
{
    public NewVideoSourceRequest NewVideoSource { get; set; }
}

public sealed class FfiResponse
{
    public NewVideoSourceResponse NewVideoSource { get; set; }
}
