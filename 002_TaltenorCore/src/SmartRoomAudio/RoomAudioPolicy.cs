namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// What the coordination does about the microphone and the remote audio,
/// which depends on the mode and on what the seeker can hear.
///
/// Kept free of platform audio types so the whole of the decision is covered by
/// plain tests. Nothing here touches the browser or the native input.
/// </summary>
public readonly record struct RoomAudioAction(
    bool PublishMicrophone,  //is our microphone part of the far end audio
    bool RenderRemoteAudio,   //does this device play the remote audio into the room
    bool MeasureFarEnd=false);//does this device measure its own playback at its room microphone

public static class RoomAudioPolicy
{
    /// <summary>
    /// How long a claim counts without being refreshed.
    /// </summary>
    public const double ClaimLifetime =0.7;

    /// <summary>
    /// The rival's credit has to exceed ours by this much before the microphone
    /// changes hands, so a hair breadth speaker does not leave it flapping back and forth.
    /// </summary>
    public const double TakeoverMargin =1.25;

    /// <summary>Anything but a headset, here or on a co-located peer, makes the room high risk.</summary>
    public static RoomAudioMode DeriveMode(
        IReadOnlySet<string>                      coLocated,
        OutputDeviceKind                          localOutput,
        IReadOnlyDictionary<string,OutputDeviceKind> peerOutputs)
    {
        //nobody else in the room
        if(coLocated.Count ==0)return RoomAudioMode.Idle;

        //we would be playing from a speaker next to the people around us
        if(localOutput !=OutputDeviceKind.Headset)return RoomAudioMode.HighRisk;

        // A peer with no reported output counts as Unknown, so one unreported peer makes the room
        // high risk.
        foreach(string peer in coLocated)
            if(peerOutputs .GetValueOrDefault(peer,OutputDeviceKind.Unknown)!=OutputDeviceKind.Headset)
                return RoomAudioMode.HighRisk;

        return RoomAudioMode.CrosstalkOnly;
    }

    /// <summary>
    /// Which device the room audio rule elects. A device that fills the room
    /// beats one on a headset, and among equals the lowest identity wins.
    /// </summary>
    public static string ElectRoomAudioDevice(
        string                    me,
        IReadOnlySet<string>      coLocated,
        Func<string,OutputDeviceKind> outputOf)
    {
        // Unknown output counts as filling the room, like a speaker.
        bool FillsRoom(string identity)=>outputOf(identity)!=OutputDeviceKind.Headset;

        string chosen =me;
        // Ordinal order, starting from ourselves, gives the same winner for the same inputs. For
        // example, with us "b" on a headset and peers "a" on a headset and "c" on a speaker, "c"
        // wins.
        foreach(string peer in coLocated.OrderBy(_=>_,StringComparer.Ordinal))
        {
            bool peerFills=FillsRoom(peer);
            bool chosenFills=FillsRoom(chosen);
            if(peerFills!=chosenFills)
            {
                if(peerFills)
                    chosen =peer;
            }
            else if(string.CompareOrdinal(peer,chosen)<0)
                chosen =peer;
        }
        return chosen;
    }

    /// <summary>
    /// Who holds the room microphone: a claim by us or by a co-located peer,
    /// otherwise the resting owner. Nobody while no one else is in the room.
    /// </summary>
    public static string? RoomMicHolder(
        string?                claimed,
        string                 me,
        IReadOnlySet<string>   coLocated,
        string?                restingOwner)
    {
        if(coLocated.Count ==0)return null;              //nothing to be held to

        // A claim by a peer no longer co-located is ignored. The resting owner is returned without
        // checking it is still here.
        if(claimed !=null && (claimed ==me ||coLocated .Contains(claimed)))return claimed;

        return restingOwner;
    }

    /// <summary>
    /// In high risk only the room audio device plays and measures. While the far end speaks, the
    /// holder keeps the microphone only if it holds through the far end, otherwise that device
    /// takes it. In silence the holder has it, or that device when nobody holds.
    /// </summary>
    public static RoomAudioAction DecideAction(
        RoomAudioMode mode,
        bool          weAreRoomAudioDevice,
        bool          hasHolder,
        bool          weHold,
        bool          remoteSpeaking,bool holderHoldsThroughFarEnd=false)
    =>mode switch
    {
        RoomAudioMode.Idle=>new(true,true),

        //a speaker plays in the room, so only one microphone may be open
        RoomAudioMode.HighRisk=>new(
            remoteSpeaking ?holderHoldsThroughFarEnd ?weHold :weAreRoomAudioDevice :hasHolder ?weHold :weAreRoomAudioDevice,weAreRoomAudioDevice,MeasureFarEnd : weAreRoomAudioDevice),

        //everyone is on headphones, the holder publishes, or the elected device while nobody holds
        RoomAudioMode.CrosstalkOnly=>new(weHold ||(!hasHolder &&weAreRoomAudioDevice),true),

        _=>throw new ArgumentOutOfRangeException(nameof(mode))
    };

}
