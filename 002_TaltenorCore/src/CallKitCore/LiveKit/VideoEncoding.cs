namespace Taltenor.Core.CallKitCore.LiveKit;

// Encoding limits for one video layer of a publication.
public sealed record VideoEncoding(int MaxBitrate, int MaxFps);
