namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The callout menu's reading of one tile's current state.
/// </summary>
public interface IMenuParticipant
{
    /// <summary>The tile's identity.</summary>
    string Id { get; }

    /// <summary>The label the sheet title shows.</summary>
    string DisplayName { get; }

    /// <summary>True for the viewer's own tile, which gets no volume slider.</summary>
    bool IsLocal { get; }

    /// <summary>True when the tile belongs to the room creator, which the
    /// viewer cannot remove.</summary>
    bool IsRoomCreator { get; }

    /// <summary>The playback level, 0...1.</summary>
    double Volume { get; }

    /// <summary>True when the viewer chose to hide this participant's video —
    /// their own one-sided preference, which the menu clears with
    /// "Remove hidden video and images".</summary>
    bool IsVideoLocallyHidden { get; }

    /// <summary>True while the participant's microphone is on — drives the
    /// "Turn off microphone" / "Turn on microphone" action.</summary>
    bool IsMicrophoneEnabled { get; }
}
