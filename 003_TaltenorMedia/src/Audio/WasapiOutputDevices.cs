namespace Taltenor.Media.Audio;

using System.Linq;
using Taltenor.Core.Devices;
using Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The render endpoints Windows lists, offered as output choices.
/// </summary>
public sealed class WasapiOutputDevices : IAudioOutputDevices {

    /// <summary>
    /// Each call lists afresh; ids, names and the default flag pass through unchanged, in the order
    /// Outputs gives them.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DeviceOption> OutputDevices() =>
        AudioEndpoints.Shared.Outputs()
                      .Select(endpoint => new DeviceOption(endpoint.Id, endpoint.Name, endpoint.IsDefault))
                      .ToList();

}
