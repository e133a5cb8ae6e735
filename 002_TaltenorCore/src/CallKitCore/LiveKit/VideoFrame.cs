using System;

namespace Taltenor.Core.CallKitCore.LiveKit;

// One decoded frame as it came off the wire, in whatever format the decoder produced.
// RotationDegrees defaults to 0.
public sealed record VideoFrame(
    int Width,
    int Height,
    VideoFrameFormat Format,
    ReadOnlyMemory<byte> Data,
    long TimestampMicroseconds,
    int RotationDegrees = 0);
