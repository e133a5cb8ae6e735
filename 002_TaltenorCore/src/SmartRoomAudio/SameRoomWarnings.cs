namespace Taltenor.Core.SmartRoomAudio;

/// <summary>The host's keys for a warning's strings.</summary>
public static class SameRoomWarnings
{
    /// <summary>The title's string key.</summary>
    public static string TitleKey(this SameRoomWarning warning) => warning switch
    {
        SameRoomWarning.AudioElsewhere => "smartRoomAudio.warnAudioElsewhereTitle",
        SameRoomWarning.UseHeadphones => "smartRoomAudio.warnHeadphonesTitle",
        SameRoomWarning.PeerOnSpeakers => "smartRoomAudio.warnSpeakersTitle",
        SameRoomWarning.AssumedRoom => "smartRoomAudio.warnAssumedRoomTitle",
        _ => throw new System.ArgumentOutOfRangeException(nameof(warning)),
    };

    /// <summary>The body's string key.</summary>
    public static string BodyKey(this SameRoomWarning warning) => warning switch
    {
        SameRoomWarning.AudioElsewhere => "smartRoomAudio.warnAudioElsewhereBody",
        SameRoomWarning.UseHeadphones => "smartRoomAudio.warnHeadphonesBody",
        SameRoomWarning.PeerOnSpeakers => "smartRoomAudio.warnSpeakersBody",
        SameRoomWarning.AssumedRoom => "smartRoomAudio.warnAssumedRoomBody",
        _ => throw new System.ArgumentOutOfRangeException(nameof(warning)),
    };

    /// <summary>
    /// Whether the body names somebody: only the audio-elsewhere and assumed-room warnings do.
    /// </summary>
    public static bool NamesSomebody(this SameRoomWarning warning) =>
        warning is SameRoomWarning.AudioElsewhere or SameRoomWarning.AssumedRoom;

    /// <summary>
    /// The warning the session's state owes. It is worked out from the mode and the local
    /// output's kind. It also depends on whether this device is the audible one and whether
    /// a peer is assumed to be in the room. Null when there is nothing to warn about.
    /// </summary>
    public static SameRoomWarning? Derive(
        RoomAudioMode mode, OutputDeviceKind localOutput, bool weAreRoomAudioDevice, bool hasAssumedPeer) => mode switch
    {
        RoomAudioMode.Idle => null,
        RoomAudioMode.HighRisk when !weAreRoomAudioDevice => SameRoomWarning.AudioElsewhere,
        RoomAudioMode.HighRisk when localOutput is OutputDeviceKind.Headset => SameRoomWarning.PeerOnSpeakers,
        RoomAudioMode.HighRisk => SameRoomWarning.UseHeadphones,
        RoomAudioMode.CrosstalkOnly when hasAssumedPeer => SameRoomWarning.AssumedRoom,
        RoomAudioMode.CrosstalkOnly => null,
        _ => throw new System.ArgumentOutOfRangeException(nameof(mode)),
    };
}
