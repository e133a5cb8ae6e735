using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.Devices;

/// <summary>
/// The camera the platform's capture layer has in use. Taltenor.Media's MediaDevices supplies it;
/// Core reads it through this, so it never depends on the media library.
/// </summary>
public interface ICameraChoice
{
    /// <summary>The camera's device id, or null for the system's default camera.</summary>
    string? CameraDeviceId { get; }
}

/// <summary>No capture layer attached: the system's default camera.</summary>
public sealed class DefaultCameraChoice : ICameraChoice
{
    /// <summary>
    /// Stateless, so a single shared instance serves every caller.
    /// </summary>
    public static readonly DefaultCameraChoice Instance = new();

    /// <summary>
    /// Always null; DeviceStore.CameraCaptureOptions passes null on as the system's default camera.
    /// </summary>
    public string? CameraDeviceId => null;
}

/// <summary>Capture options for the chosen devices.</summary>
public static class DeviceStore
{
    /// <summary>Capture from <paramref name="cameraDeviceId"/> (null: the default camera) at the call's default size.</summary>
    public static CameraCaptureOptions CameraCaptureOptions(string? cameraDeviceId) =>
        new(string.IsNullOrEmpty(cameraDeviceId) ? null : cameraDeviceId);
}
