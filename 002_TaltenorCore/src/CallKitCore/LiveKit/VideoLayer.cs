/*
 * Pairs one video layer's pixel dimensions with its bitrate and frame-rate limits.
 */
namespace Taltenor.Core.CallKitCore.LiveKit;

public sealed record VideoLayer(VideoDimensions Dimensions, VideoEncoding Encoding);
