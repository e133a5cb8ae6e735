namespace Taltenor.Media.Camera;

/// <summary>
/// Frame timing statistics: capture-to-sink latency (<c>CaptureToSink</c>)
/// and per-frame processing time (<c>Work</c>).
/// </summary>
public sealed record CameraTiming(int Frames, double CaptureToSinkMedianMs, double CaptureToSinkP95Ms,
    double WorkMedianMs, double WorkP95Ms, double WorkMaxMs);
