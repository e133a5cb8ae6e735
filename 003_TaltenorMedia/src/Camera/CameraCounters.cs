namespace Taltenor.Media.Camera;

/// <summary>Camera delivery counters.</summary>
public sealed record CameraCounters(long Delivered, long Dropped, double LastIntervalMs);
