using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.LiveKit;

/// <summary>
/// The audio devices the platform offers and the ones chosen for capture and playout. The
/// default entry stands for whatever device the system holds as default.
/// </summary>
public sealed class LiveKitAudioManager(ICaptureDevices devices) : IAudioManager
{
    /// <summary>
    /// The last fallback when the platform lists no device. Its empty id is the one ForCapture
    /// gives the default entry.
    /// </summary>
    private static readonly AudioDevice SystemDefault = new("", "Default", true);

    private AudioDevice? _input;
    private AudioDevice? _output;

    public IReadOnlyList<AudioDevice> InputDevices => devices.InputDevices();

    public IReadOnlyList<AudioDevice> OutputDevices => devices.OutputDevices();

    public AudioDevice DefaultInputDevice => Default(InputDevices);

    public AudioDevice DefaultOutputDevice => Default(OutputDevices);

    public AudioDevice InputDevice
    {
        get => _input ?? DefaultInputDevice;
        set
        {
            // Compared with the stored choice, not with the getter's fallback. Setting an equal
            // device again raises nothing.
            if (value == _input)
                return;
            _input = value;
            InputChanged?.Invoke();
        }
    }

    public AudioDevice OutputDevice
    {
        get => _output ?? DefaultOutputDevice;
        set
        {
            if (value == _output)
                return;
            _output = value;
            OutputChanged?.Invoke();
        }
    }

    public IAudioCustomProcessing? CapturePostProcessingDelegate { get; set; }

    /// <summary>Closes every microphone still capturing for no publication.</summary>
    public void StopLocalRecording() => RecordingStopped?.Invoke();

    internal event Action? InputChanged;

    internal event Action? OutputChanged;

    internal event Action? RecordingStopped;

    /// <summary>The device capture opens: the default entry opens by an empty id, so capture
    /// follows the system's default as it changes; any other device opens as itself.</summary>
    public static AudioDevice ForCapture(AudioDevice device) =>
        device.IsDefault ? device with { DeviceId = "" } : device;

    /// <summary>
    /// Picks the device flagged default, else the first one listed, else SystemDefault when the
    /// list is empty.
    /// </summary>
    private static AudioDevice Default(IReadOnlyList<AudioDevice> devices) =>
        devices.FirstOrDefault(device => device.IsDefault) ?? devices.FirstOrDefault() ?? SystemDefault;
}
