using System.Globalization;
using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public static class PhraseExtensions
{
    public static IReadOnlyList<Phrase> AllCases { get; } = Enum.GetValues<Phrase>();

    /// <summary>
    /// The button's own word in room.phrases. Sorry varies with the voice.
    /// </summary>
    public static string LabelKey(this Phrase phrase, Gender voice) => phrase switch
    {
        Phrase.ThankYou => "room.phrases.thankYou",
        Phrase.Sorry => voice == Gender.Female ? "room.phrases.sorry_female" : "room.phrases.sorry",
        _ => $"room.phrases.{phrase.RawValue()}"
    };

    /// <summary>The packaged clip for a language and voice.</summary>
    public static string ClipName(this Phrase phrase, AppLanguage language, Gender voice) =>
        $"phrase-{language.RawValue()}-{voice.RawValue()}-{phrase.RawValue()}";
}

public static class EffectiveLanguage
{
    /// <summary>
    /// The language the program sounds in: the member's choice, or else the
    /// device's.
    /// </summary>
    public static AppLanguage Of(AppLanguage? chosen, CultureInfo? systemUICulture = null) => chosen
        ?? AppLanguageExtensions.FromRawValue((systemUICulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName).GetValueOrDefault();
}

/// <summary>
/// Plays one phrase at a time for each person. A second at once is refused.
/// </summary>
public sealed class PhrasePlayer
{
    private readonly ISoundLibrary _library;
    private readonly Dictionary<string, ISoundClip> _playing = new(StringComparer.Ordinal);
    /// <summary>
    /// Captured at construction; Finished handlers return to it before touching the dictionary.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    public Func<string?> OutputDeviceUID { get; set; } = () => null;

    public PhrasePlayer(ISoundLibrary? library = null) => _library = library ?? SilentSoundLibrary.Instance;

    /// <summary>
    /// False when that person already has one playing, or there is no clip to
    /// play.
    /// </summary>
    public bool Play(Phrase phrase, AppLanguage language, Gender voice, string identity, double volume = 1.0)
    {
        if (_playing.ContainsKey(identity)) return false;
        if (_library.Load(phrase.ClipName(language, voice)) is not { } sound) return false;

        // Clamped to 0 through 1, so 1.5 plays at 1 and -0.2 at 0.
        sound.Volume = Math.Min(1, Math.Max(0, volume));
        var deviceId = OutputDeviceUID();
        // A device the library does not report is ignored, and the clip keeps its default output.
        if (deviceId is not null && _library.OutputExists(deviceId)) sound.OutputDeviceId = deviceId;

        sound.Finished += () => Finished(sound);
        // Registered before Play so a Finished raised during Play finds the entry; a failed start
        // removes it again.
        _playing[identity] = sound;
        if (sound.Play()) return true;

        Finish(identity);
        return false;
    }

    public bool IsPlaying(string identity) => _playing.ContainsKey(identity);

    public void StopAll()
    {
        // Snapshots, because Stop may raise Finished and remove entries on this thread mid-loop;
        // the second pass clears whatever stays.
        foreach (var sound in _playing.Values.ToArray()) sound.Stop();
        foreach (var identity in _playing.Keys.ToArray()) Finish(identity);
    }

    private void Finished(ISoundClip sound)
    {
        // Finish on the context the player was created on.
        if (_context is null || SynchronizationContext.Current == _context) FinishedOnMain();
        else _context.Post(_ => FinishedOnMain(), null);

        void FinishedOnMain()
        {
            // Matched by clip, not identity, so a late Finished from a clip already stopped, or
            // replaced under the same identity, removes nothing.
            if (_playing.FirstOrDefault(pair => pair.Value == sound) is { Key: { } identity }) Finish(identity);
        }
    }

    private void Finish(string identity) => _playing.Remove(identity);
}
