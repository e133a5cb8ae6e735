namespace Taltenor.Media.Audio;

using Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The room audio stack, Wasapi from end to end.
/// </summary>
public static class SmartRoomAudioFactory {

    /// <summary>The seat coordinator over the Wasapi ears and token output.</summary>
    public static SmartRoomAudioCoordinator CreateCoordinator(System.TimeProvider? time = null,
                                                              System.Action<System.String>? log = null) {
        // The same time provider, null included, goes to both the listener and the coordinator,
        // and the same log goes to both Wasapi ends.
        return new SmartRoomAudioCoordinator(
            new RoomAudioListener(new WasapiRoomAudioInput(log), new WasapiTokenOutput(log), time), time);
    }

}
