// Stands in for LiveKit's SDK and server: the WebRTC statistics messages (LiveKit.Proto) that
// Room.GetRtcStatsAsync returns. Only the members 004_LiveKitLibrary reads.
#nullable disable
namespace LiveKit.Proto;

/// <summary>One statistics entry; one of the kinds is set.</summary>
public sealed class RtcStats
{
    private object _stats;

    public StatsOneofCase StatsCase { get; private set; }

    public Types.Codec Codec { get => _stats as Types.Codec; set => Set(value, StatsOneofCase.Codec); }
    public Types.InboundRtp InboundRtp { get => _stats as Types.InboundRtp; set => Set(value, StatsOneofCase.InboundRtp); }
    public Types.OutboundRtp OutboundRtp { get => _stats as Types.OutboundRtp; set => Set(value, StatsOneofCase.OutboundRtp); }
    public Types.RemoteInboundRtp RemoteInboundRtp { get => _stats as Types.RemoteInboundRtp; set => Set(value, StatsOneofCase.RemoteInboundRtp); }
    public Types.CandidatePair CandidatePair { get => _stats as Types.CandidatePair; set => Set(value, StatsOneofCase.CandidatePair); }

    private void Set(object value, StatsOneofCase kind)
    {
        _stats = value;
        StatsCase = value is null ? StatsOneofCase.None : kind;
    }

    public enum StatsOneofCase { None = 0, Codec = 3, InboundRtp = 4, OutboundRtp = 5, RemoteInboundRtp = 6, CandidatePair = 13 }

    public static class Types
    {
        public sealed class Codec
        {
            public RtcStatsData Rtc { get; set; }
            public CodecStats Codec_ { get; set; }
        }

        public sealed class InboundRtp
        {
            public RtcStatsData Rtc { get; set; }
            public RtpStreamStats Stream { get; set; }
            public InboundRtpStreamStats Inbound { get; set; }
        }

        public sealed class OutboundRtp
        {
            public RtcStatsData Rtc { get; set; }
            public RtpStreamStats Stream { get; set; }
            public SentRtpStreamStats Sent { get; set; }
            public OutboundRtpStreamStats Outbound { get; set; }
        }

        public sealed class RemoteInboundRtp
        {
            public RtcStatsData Rtc { get; set; }
            public RtpStreamStats Stream { get; set; }
            public ReceivedRtpStreamStats Received { get; set; }
            public RemoteInboundRtpStreamStats RemoteInbound { get; set; }
        }

        public sealed class CandidatePair
        {
            public RtcStatsData Rtc { get; set; }
            public CandidatePairStats CandidatePair_ { get; set; }
        }
    }
}

public sealed class RtcStatsData
{
    /// <summary>
    /// As in the other messages here, null is stored as given, whereas Google.Protobuf's generated
    /// string setters throw ArgumentNullException.
    /// </summary>
    public string Id { get; set; } = "";
    public long Timestamp { get; set; }
}

public sealed class RtpStreamStats
{
    public uint Ssrc { get; set; }
    public string Kind { get; set; } = "";
    public string CodecId { get; set; } = "";
}

public sealed class CodecStats
{
    public string MimeType { get; set; } = "";
}

public sealed class SentRtpStreamStats
{
    public ulong BytesSent { get; set; }
}

public sealed class ReceivedRtpStreamStats
{
    public long PacketsLost { get; set; }
}

public sealed class RemoteInboundRtpStreamStats
{
    public double RoundTripTime { get; set; }
    public double FractionLost { get; set; }
}

public sealed class CandidatePairStats
{
    public bool Nominated { get; set; }
    public double AvailableOutgoingBitrate { get; set; }
    public double CurrentRoundTripTime { get; set; }
}

public sealed class InboundRtpStreamStats
{
    public string TrackIdentifier { get; set; } = "";
    public ulong BytesReceived { get; set; }
    public uint FramesDecoded { get; set; }
    public uint FramesDropped { get; set; }
    public uint FrameWidth { get; set; }
    public uint FrameHeight { get; set; }
    public double FramesPerSecond { get; set; }
    public double TotalDecodeTime { get; set; }
    public uint FreezeCount { get; set; }
    public double JitterBufferDelay { get; set; }
    public ulong JitterBufferEmittedCount { get; set; }
}

public sealed class OutboundRtpStreamStats
{
    public string Rid { get; set; } = "";
    public uint FrameWidth { get; set; }
    public uint FrameHeight { get; set; }
    public double FramesPerSecond { get; set; }
    public uint FramesEncoded { get; set; }
    public uint FramesSent { get; set; }
    public uint KeyFramesEncoded { get; set; }
    public uint HugeFramesSent { get; set; }
    public double TotalEncodeTime { get; set; }
    public double TargetBitrate { get; set; }
    public string EncoderImplementation { get; set; } = "";
    public bool PowerEfficientEncoder { get; set; }
    public QualityLimitationReason QualityLimitationReason { get; set; }
    public bool Active { get; set; }
    public uint PliCount { get; set; }
    public uint NackCount { get; set; }
    public ulong RetransmittedBytesSent { get; set; }
}
