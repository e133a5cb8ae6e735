namespace Taltenor.Core.CallKitCore;

/// <summary>
/// What happens when recording starts under the prompt preference.
/// </summary>
public enum RecordingPrompt
{
    /// <summary>Ask on local activity.</summary>
    Ask,

    /// <summary>Record without asking when recording starts.</summary>
    Auto,
}
