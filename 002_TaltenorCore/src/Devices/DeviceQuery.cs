/*
 * Lists input, output and camera devices through IDeviceQuery and raises DevicesChanged when they
 * change, while DeviceKind names the three kinds with lowercase JSON strings.
 */
using System.Text.Json.Serialization;

namespace Taltenor.Core.Devices;

public enum DeviceKind
{
    [JsonStringEnumMemberName("microphone")]
    Microphone,

    [JsonStringEnumMemberName("speaker")]
    Speaker,

    [JsonStringEnumMemberName("camera")]
    Camera,
}

/// <summary>Lists the platform's media devices and reports changes.</summary>
public interface IDeviceQuery
{
    IReadOnlyList<DeviceOption> InputDevices();

    IReadOnlyList<DeviceOption> OutputDevices();

    IReadOnlyList<DeviceOption> Cameras();

    event Action DevicesChanged;
}
