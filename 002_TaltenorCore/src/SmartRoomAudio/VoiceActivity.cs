namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// Decides from the microphone level whether someone near it is speaking. The level must stay
/// above <see cref="SpeechLevelDbFs"/> for <see cref="OpenAfter"/> seconds before speech counts,
/// and at or below it for <see cref="CloseAfter"/> seconds before it ends, so short dips and brief
/// noises do not flip the result.
/// </summary>
public struct VoiceActivity {
    /// <summary>
    /// The level above which the microphone counts as carrying speech, in dBFS.
    /// </summary>
    public const double SpeechLevelDbFs = -45.0;

    /// <summary>
    /// The seconds the microphone must stay above the speech level before it counts as speaking.
    /// </summary>
    public const double OpenAfter = 0.2;

    /// <summary>
    /// The seconds the microphone must stay at or below the speech level before speaking ends.
    /// </summary>
    public const double CloseAfter = 0.8;

    bool _isSpeaking;
    DateTimeOffset? _aboveSince;
    DateTimeOffset? _belowSince;

    /// <summary>
    /// Whether anyone speaks near the microphone right now.
    /// </summary>
    public bool IsSpeaking { readonly get => _isSpeaking; private set => _isSpeaking = value; }

    public VoiceActivity() {
        _isSpeaking = false;
        _aboveSince = null;
        _belowSince = null;
    }

    /// <summary>
    /// True when Update changed the speaking result.
    /// </summary>
    public bool Update(double levelDbFs, DateTimeOffset now) {
        // A level of exactly -45 dBFS counts as below.
        if (levelDbFs > SpeechLevelDbFs) {
            _belowSince = null;
            // Keeps the first crossing time. Any sample on the other side clears it.
            _aboveSince ??= now;
        } else {
            _aboveSince = null;
            _belowSince ??= now;
        }
        var wasSpeaking = _isSpeaking;
        // Timing starts at the first qualifying update. Above-level samples at 0 s and 0.2 s open
        // speech on the second.
        if (!_isSpeaking && _aboveSince is { } above && SwiftMath.Seconds(now, above) >= OpenAfter) {
            _isSpeaking = true;
        }
        if (_isSpeaking && _belowSince is { } below && SwiftMath.Seconds(now, below) >= CloseAfter) {
            _isSpeaking = false;
        }

        // True only when the result flipped.
        return wasSpeaking != _isSpeaking;
    }

    /// <summary>
    /// The same measurement as a linear magnitude in [0, 1], zero for a level that is not finite.
    /// </summary>
    public static double ClaimScore(double levelDbFs) {
        if (!Double.IsFinite(levelDbFs)) {
            return 0;
        }

        // -20 dBFS gives 0.1, -45 gives about 0.0056, and 0 dBFS or above clamps to 1.
        return SwiftMath.Max(0, SwiftMath.Min(1, Math.Pow(10, levelDbFs / 20)));
    }
}
