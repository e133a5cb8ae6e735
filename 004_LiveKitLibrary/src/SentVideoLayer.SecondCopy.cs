/*
 * Immutable record of send statistics for one video layer, identified by its Rid, with encoder and
 * quality details.
 */
namespace Taltenor.LiveKit;

/// <summary>
/// The trailing counters and Ssrc default to zero, so callers may omit them.
/// </summary>
public sealed record SentVideoLayer(
    string Rid,
    int Width,
    int Height,
    double FramesPerSecond,
    ulong BytesSent,
    uint FramesEncoded,
    double TotalEncodeTimeSeconds,
    double TargetBitrate,
    string Codec,
    string EncoderImplementation,
    bool PowerEfficientEncoder,
    string QualityLimitationReason,
    bool Active,
    uint FramesSent = 0,
    uint KeyFramesEncoded = 0,
    uint HugeFramesSent = 0,
    uint PliCount = 0,
    uint NackCount = 0,
    ulong RetransmittedBytesSent = 0,
    uint Ssrc = 0);
