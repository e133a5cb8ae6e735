namespace Taltenor.Core.CallKitCore;

/// Plays one bundled sound, loading the clip on first use and restarting it from the beginning
/// on every play.
///
/// [OutputDeviceUid] is a delegate so each play re-reads the current pick and a device unplugged
/// since the last one falls back to the system output rather than going silent.
public sealed class CallChime
{
    public const string TimerResource = "timer-chime";
    public const string KnockResource = "knock";
    public const string ChatResource = "chat-message";
    public const string ConsentResource = "consent-prompt";

    private readonly ISoundLibrary _library;
    private ISoundClip? _sound;

    public Func<string?> OutputDeviceUid { get; set; } = () => null;

    public CallChime(
        string resourceName,
        ISoundLibrary? library = null)
    {
        ResourceName = resourceName;
        _library = library ?? SilentSoundLibrary.Instance;
    }

    public string ResourceName { get; }

    public void Play()
    {
        // A null load result leaves the clip unset, so the next play tries loading again.
        if (_sound is null)
        {
            _sound = _library.Load(ResourceName);
        }

        ISoundClip? sound = _sound;
        if (sound is null)
        {
            return;
        }

        string? uid = OutputDeviceUid();
        // The device is set before the restart so this play already goes to the current pick.
        sound.OutputDeviceId = uid is not null && _library.OutputExists(uid) ? uid : null;
        // Stop and rewind come before Play so a chime still sounding starts over from zero.
        sound.Stop();
        sound.CurrentTime = TimeSpan.Zero;
        sound.Play();
    }
}
