namespace Taltenor.Core.CallKitCore;

using Taltenor.Core.APIClient;

/// <summary>
/// What recording consent is doing on screen, as a pure state machine: which
/// recording the sheet belongs to, whether it was reopened or dismissed, and
/// whether an answer is saving.
/// </summary>
/// <remarks>
/// Visibility is not a field. The sheet is on screen exactly when
/// <see cref="IsOpen"/> holds.
/// </remarks>
public sealed partial record RecordingConsentState
{
    /// <summary>The state before anything has been decided.</summary>
    public static readonly RecordingConsentState Initial = new();

    /// <summary>The button brought a dismissed sheet back.</summary>
    public bool      IsReopened  { get; private init; }
    /// <summary>The recording the sheet was dismissed for.</summary>
    public string?   DismissedFor { get; private init; }
    /// <summary>Start is in flight and its result is still open.</summary>
    public bool      IsPressHeld  { get; private init; }
    /// <summary>The answer currently being saved, if any.</summary>
    public RecordingConsentAnswer? Saving  { get; private init; }
    /// <summary>
    /// Only SaveFailed sets this. Begin, Saved, Dismiss, Reopen and Follow all clear it.
    /// </summary>
    public bool      Failed      { get; private init; }

    /// <summary>
    /// The identity of one answerable recording — its start, to the second.
    /// Null while no recording to ask about is running.
    /// </summary>
    public string? Recording { get; private init; }

    /// <summary>The sheet was brought back choosing an accept rather than
    /// arriving at the plain sheet.</summary>
    public bool      FocusesAgree { get; private init; }
    /// <summary>
    /// Follow clears this too, so after a switch to another recording BeginAllow can start again
    /// even if the earlier accept has not reported back.
    /// </summary>
    public bool      IsAllowing   { get; private init; }
    /// <summary>
    /// This stays apart from Failed. Dismiss and Reopen leave it set; BeginAllow, AllowSaved and
    /// Follow clear it.
    /// </summary>
    public bool      AllowFailed  { get; private init; }

    /// <summary>The identity of a recording that is both present and running:
    /// its start, to the second (<see cref="Recording"/> carries why).</summary>
    public static string? Key(bool isRecording, DateTimeOffset? startedAt) =>
        isRecording
            ? startedAt is { } at ? SwiftDescription.Of((at - DateTimeOffset.UnixEpoch).Ticks / (double)TimeSpan.TicksPerSecond) : "running"
            : null;

    /// <summary>
    /// Whether the sheet is on screen right now: reopened, or open by itself;
    /// never without a recording.
    /// </summary>
    public bool IsOpen(string? recording, bool isConnected, RecordingConsentAnswer? current) =>
        recording is not null && (IsReopened || IsOpenByItself(recording, isConnected, current));

    /// <summary>
    /// <see cref="IsOpen"/>'s condition without a reopen.
    /// </summary>
    public bool IsOpenByItself(string? recording, bool isConnected, RecordingConsentAnswer? current) =>
        recording is not null
        && isConnected
        && current is null
        && !IsPressHeld
        && DismissedFor != recording;

    /// <summary>Moves the state to another recording, clearing what belonged
    /// to the previous one.</summary>
    public RecordingConsentState Follow(string? recording) =>
        recording == Recording
            ? this
            : this with { Recording = recording, IsReopened = false, Failed = false,
                FocusesAgree = false, IsAllowing = false, AllowFailed = false };

    /// <summary>
    /// While an answer is saving, dismissing is ignored; otherwise the sheet
    /// is dismissed for the current recording.
    /// </summary>
    public RecordingConsentState Dismiss() =>
        Saving is not null
            ? this
            : this with { IsReopened = false, DismissedFor = Recording, Failed = false, FocusesAgree = false };

    /// <summary>
    /// If the sheet is closed, brings it back for the current recording.
    /// </summary>
    /// <param name="focusingAgree">
    /// Whether the sheet opens choosing an accept.
    /// </param>
    public RecordingConsentState Reopen(bool focusingAgree = false) =>
        Recording is not null
            ? this with { Failed = false, FocusesAgree = focusingAgree, IsReopened = true }
            : this;

    /// <summary>
    /// The volunteered accept, kept separate from the Saving path. One in
    /// flight at a time.
    /// </summary>
    public (RecordingConsentState State, bool Started) BeginAllow()
    {
        // A repeat while one accept is in flight reports Started false, so the caller sends no
        // second save.
        if (IsAllowing) { return (this, false); }

        // A fresh attempt drops the previous failure.
        return (this with { IsAllowing = true, AllowFailed = false }, true);
    }

    /// <summary>The volunteered accept was saved.</summary>
    public RecordingConsentState AllowSaved() => this with { IsAllowing = false, AllowFailed = false };

    /// <summary>The volunteered accept did not save.</summary>
    public RecordingConsentState AllowSaveFailed() => this with { IsAllowing = false, AllowFailed = true };

    /// <summary>Returns false for an answer already saved or while another is
    /// saving, so a repeated press of the chosen button does not issue another save.</summary>
    public (RecordingConsentState State, bool Started) Begin(RecordingConsentAnswer answer, RecordingConsentAnswer? current) =>
        Saving is null && answer != current
            ? (this with { Saving = answer, Failed = false }, true)
            : (this, false);

    /// <summary>Clears everything the answer started with one move, so a
    /// render between the saves can never apply half an outcome.</summary>
    public RecordingConsentState Saved() =>
        this with { Saving = null, Failed = false, IsReopened = false, FocusesAgree = false };

    /// <summary>
    /// Unlike Saved, this keeps IsReopened and FocusesAgree, so a reopened sheet stays on screen
    /// showing the failure. Clearing Saving lets Begin accept the answer again.
    /// </summary>
    public RecordingConsentState SaveFailed() => this with { Saving = null, Failed = true };

    /// <summary>Start is in flight and its result is still open.</summary>
    public RecordingConsentState PressStarted() => this with { IsPressHeld = true };

    /// <summary>Start returned no result.</summary>
    public RecordingConsentState PressDidNotStart() => this with { IsPressHeld = false };

    /// <summary>The press's agreement did not save.</summary>
    public RecordingConsentState PressAgreementFailed() => this with { IsPressHeld = false };

    /// <summary>Clears the press tracker once an answer is there.</summary>
    public RecordingConsentState Observe(RecordingConsentAnswer? current)
    {
        // While no answer is there the press stays held, which keeps IsOpenByItself false so the
        // sheet does not appear on its own.
        return IsPressHeld && current is not null ? this with { IsPressHeld = false } : this;
    }
}
