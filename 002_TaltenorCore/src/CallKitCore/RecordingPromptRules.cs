namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The pacing of the record pill's one-shot invitation. Pure on purpose: the
/// screen only measures and observes.
/// </summary>
public static class RecordingPromptRules
{
    /// <summary>The delay before the invitation appears.</summary>
    public static readonly TimeSpan AskDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long the invitation leaves the choice to the person: the whole fuse.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Whether the invitation may start counting at all: pressing is possible,
    /// nothing starts automatically, no recording is running, at least two
    /// people are present, and nobody has been asked yet.
    /// </summary>
    public static bool ShouldAsk(bool canPress, bool autoStart, bool isRecording, int people, bool alreadyAsked) =>
        canPress && !autoStart && !isRecording && people >= 2 && !alreadyAsked;
}
