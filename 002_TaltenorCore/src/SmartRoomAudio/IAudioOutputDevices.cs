using Taltenor.Core.Devices;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>The outputs the room's tokens can be played through.</summary>
public interface IAudioOutputDevices
{
    /// <summary>
    /// The outputs offered for playing tokens.
    /// </summary>
    IReadOnlyList<DeviceOption> OutputDevices();
}
