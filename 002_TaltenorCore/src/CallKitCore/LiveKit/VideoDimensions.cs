namespace Taltenor.Core.CallKitCore.LiveKit;

// Pixel dimensions of a video publication.
public readonly record struct VideoDimensions(int Width, int Height);
