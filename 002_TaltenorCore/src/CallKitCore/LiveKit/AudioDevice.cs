namespace Taltenor.Core.CallKitCore.LiveKit;

// An audio input or output device, as the platform reports it.
public sealed record AudioDevice(string DeviceId, string Name, bool IsDefault);
