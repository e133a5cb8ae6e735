namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// Did my peer speak, heard <em>here</em>?
///
/// Three sources answer it. The far end's own conference report (LiveKit) counts while it says
/// speaking and for a short hangover after. When this machine is the room's audio device and is
/// measuring, a translation utterance actually heard here is the measured answer; once such an
/// utterance arrives while the report says speaking, the report is <see cref="Verified"/> and the
/// measurement is broadcast. Other machines in the room take the room device's fresh signal.
/// </summary>
public sealed class FarEndSpeech
{
    /// <summary>How long speech is believed after the last <c>true</c> or the last heard
    /// utterance.</summary>
    public const double Hangover = 0.6;

    /// <summary>The level speech is reported at.</summary>
    public const double SpeechLevelDbFs = -40;

    /// <summary>The cadence at which the far side refreshes its report.</summary>
    public const double Heartbeat = 1.0;

    /// <summary>How long a room device's signal stays fresh.</summary>
    public const double SignalStaleAfter = 2.5;

    /// <summary>How long a verified report may go on without an utterance heard here since its
    /// start before measurement stands down.</summary>
    public const double DeafAfter = 2.5;

    /// <summary>The far end's LiveKit report, and when its current speaking run began.</summary>
    public bool LiveKitSpeaking { get; private set; }
    /// <summary>
    /// Null whenever the report says not speaking.
    /// </summary>
    public DateTimeOffset? LiveKitSince { get; private set; }
    /// <summary>When the far side's LiveKit report last said speaking, or first said it had
    /// stopped.</summary>
    public DateTimeOffset? LiveKitLastAt { get; private set; }

    /// <summary>From this moment we want to HEAR the peer's translation.</summary>
    public DateTimeOffset? MeasuringSince { get; private set; }
    /// <summary>Last translation utterance we actually heard, timestamped by when it arrived.</summary>
    public DateTimeOffset? HeardAt { get; private set; }
    /// <summary>Set the first time the far end's report of speaking was confirmed by an utterance
    /// heard here.</summary>
    public bool Verified { get; private set; }
    /// <summary>Set when a verified report runs for <see cref="DeafAfter"/> without an utterance
    /// heard here since it began; measurement then stands down and the report alone is used.</summary>
    public bool Deaf { get; private set; }

    /// <summary>
    /// LastAt moves on every speaking report and on the first not-speaking one, so the hangover
    /// runs from the moment speaking stopped being reported.
    /// </summary>
    public void NoteLiveKit(bool speaking, DateTimeOffset at)
    {
        if (speaking || LiveKitSpeaking) LiveKitLastAt = at;
        if (speaking && !LiveKitSpeaking) LiveKitSince = at;
        if (!speaking) LiveKitSince = null;
        LiveKitSpeaking = speaking;
    }

    /// <summary>
    /// Starts or stops wanting to hear the peer here. Measuring starts from <paramref name="at"/>
    /// and keeps its start while it goes on; stopping forgets what was heard, so a later
    /// measurement is verified afresh.
    /// </summary>
    public void SetMeasuring(bool measuring, DateTimeOffset at)
    {
        if (measuring)
        {
            // A repeated start keeps the first moment, so the deaf window is never pushed back.
            MeasuringSince ??= at;
            return;
        }
        MeasuringSince = null;
        HeardAt = null;
        Verified = false;
    }

    /// <summary>A translation utterance arrived — it proves that the far end had something
    /// to say.</summary>
    public void NoteHeard(DateTimeOffset at)
    {
        // Utterances outside a measurement are ignored.
        if (MeasuringSince is null) return;
        HeardAt = at;
        // Verification needs the report to be saying speaking at the moment the utterance arrives.
        if (LiveKitSpeaking) Verified = true;
    }

    /// <summary>Whether a signal comes from the room's audio device AND is fresh.</summary>
    public static bool RoomDeviceSignals(Signal signal, string roomAudioDevice, DateTimeOffset at) =>
        signal is not null && signal.From == roomAudioDevice && SwiftMath.Seconds(at, signal.At) <= SignalStaleAfter;

    public Verdict Evaluate(string roomAudioDevice, bool weAreRoomAudioDevice, Signal signal, DateTimeOffset at)
    {
        // The report counts while speaking and for a hangover after it last vouched.
        var listeningTo = LiveKitSpeaking || LiveKitLastAt is { } end && SwiftMath.Seconds(at, end) < Hangover;
        // Once Deaf is set this branch is skipped, and the report alone answers.
        if (weAreRoomAudioDevice && MeasuringSince is { } measuring && !Deaf)
        {
            // The later of the measurement start and the current speaking run's start. It is null
            // while the report says not speaking.
            var start = LiveKitSince is { } since ? measuring >= since ? measuring : since : (DateTimeOffset?)null;
            // Deaf means the report has been verified and has now spoken for DeafAfter seconds
            // with nothing heard here since the window began.
            if (Verified && start is { } begun && SwiftMath.Seconds(at, begun) >= DeafAfter
                && (HeardAt is not { } h || h < begun))
            {
                Deaf = true; // nothing heard here inside the window: fall back to the report
                return new Verdict(listeningTo, Source.LiveKit, false);
            }
            var heard = HeardAt is { } heardAt && SwiftMath.Seconds(at, heardAt) < Hangover;
            // Until verified, either the measurement or the report counts, and nothing is
            // broadcast.
            if (!Verified) return new Verdict(heard || listeningTo, Source.LiveKit, false);
            // Once verified, only what is heard here counts, and it is broadcast for the rest of
            // the room.
            return new Verdict(heard, Source.Measured, true);
        }
        // The room device never takes its own signal. Other machines take it only while it is
        // fresh.
        if (!weAreRoomAudioDevice && signal is not null && RoomDeviceSignals(signal, roomAudioDevice, at))
            return new Verdict(signal.Speaking, Source.RoomDevice, false);
        return new Verdict(listeningTo, Source.LiveKit, false);
    }

    public enum Source
    {
        Measured,
        RoomDevice,
        LiveKit,
    }

    public sealed record Signal(string From, bool Speaking, DateTimeOffset At);
    public readonly record struct Verdict(bool Speaking, Source Source, bool Broadcast);
}
