namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The room audio modes' names as strings.
/// </summary>
public static class RoomAudioModes
{
    /// <summary>
    /// Any value outside the three named modes throws instead of producing a name.
    /// </summary>
    public static string SwiftName(this RoomAudioMode mode)=>mode switch
    {
        RoomAudioMode.Idle=>"idle",
        RoomAudioMode.HighRisk=>"highRisk",
        RoomAudioMode.CrosstalkOnly=>"crosstalkOnly",
        _=>throw new ArgumentOutOfRangeException(nameof(mode)),
    };
}
