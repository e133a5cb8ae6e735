using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Who went in or out is heard rather than read. These are signals, not motifs.
///
/// Without a sound library they are silence.
/// </summary>
public sealed class CallSounds
{
    public enum Event
    {
        SomeoneJoined,
        SomeoneLeft,
        RecordingStarted,
        RecordingStopped,
        SomeoneJoinedWhileRecording,
        SomeoneLeftWhileRecording,
    }

    private readonly ISoundLibrary _library;
    private readonly Dictionary<Event, ISoundClip> _loaded = new();

    /// <summary>
    /// Values outside the enum throw rather than load a wrong clip.
    /// </summary>
    public static string ResourceName(Event @event) => @event switch
    {
        Event.SomeoneJoined => "enter",
        Event.SomeoneLeft => "leave",
        Event.RecordingStarted => "record-on",
        Event.RecordingStopped => "record-off",
        Event.SomeoneJoinedWhileRecording => "recording-join",
        Event.SomeoneLeftWhileRecording => "recording-leave",
        _ => throw new ArgumentOutOfRangeException(nameof(@event)),
    };

    /// <summary>
    /// While recording, joins and leaves have their own sounds.
    /// </summary>
    public static Event Joined(bool isRecording) =>
        isRecording ? Event.SomeoneJoinedWhileRecording : Event.SomeoneJoined;

    public static Event Left(bool isRecording) =>
        isRecording ? Event.SomeoneLeftWhileRecording : Event.SomeoneLeft;

    /// <summary>Read on every play; nothing is observed here.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Where the sound goes. Never the media output directly: while a screen share plays, the
    /// default device has been switched to capture the share's audio, and events would disappear—
    /// or worse, be recorded.
    ///
    /// Read at every play, because it changes with every device switch.
    /// </summary>
    public Func<string?> OutputDeviceUid { get; set; } = () => null;

    public CallSounds(ISoundLibrary? library = null)
    {
        _library = library ?? SilentSoundLibrary.Instance;
    }

    /// <summary>
    /// Loaded once, on first use. They are short, and the first play should not have to
    /// decode and copy the clip at the moment somebody actually joins.
    /// </summary>
    public void Play(Event @event)
    {
        if (!IsEnabled) return;
        // A missing clip is cached as null too, so the library is asked once per event, not on
        // every play.
        if (!_loaded.TryGetValue(@event, out var clip))
        {
            clip = _library.Load(ResourceName(@event));
            _loaded[@event] = clip!;
        }
        if (clip == null) return;

        // A device that no longer exists falls back to null rather than being handed to the clip.
        clip.OutputDeviceId = OutputDeviceUid() is { } uid && _library.OutputExists(uid) ? uid : null;
        clip.Play();
    }
}
