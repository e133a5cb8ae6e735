/*
 * Turns a call participant's connection quality into a badge. It decides whether the badge is
 * worth showing and supplies its localized label and its icon.
 */
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

/// <summary>Connection quality badges shown on call bubbles when the link is struggling.</summary>
public static class CallConnectionQualities
{
    /// <summary>
    /// Only Poor and Lost count as struggling. Every other quality hides the badge.
    /// </summary>
    public static bool IsWorthShowing(this CallConnectionQuality quality)
        => quality is CallConnectionQuality.Poor or CallConnectionQuality.Lost;

    /// <summary>
    /// The local participant gets a self-phrased key with no name. Remote participants get their
    /// name formatted into the text. Any quality other than Poor or Lost yields an empty string.
    /// </summary>
    public static string Label(this CallConnectionQuality quality, Localization l, string name, bool isLocal)
        => quality switch
        {
            CallConnectionQuality.Poor => isLocal ? l["room.bubbles.connectionPoorSelf"] : l.Format("room.bubbles.connectionPoor", name),
            CallConnectionQuality.Lost => isLocal ? l["room.bubbles.connectionLostSelf"] : l.Format("room.bubbles.connectionLost", name),
            _ => "",
        };

    /// <summary>
    /// Every quality except Lost, including Poor, falls back to the low-signal icon.
    /// </summary>
    public static TaltenorIcon Icon(this CallConnectionQuality quality)
        => quality switch
        {
            CallConnectionQuality.Lost => TaltenorIcon.SignalOff,
            _ => TaltenorIcon.SignalLow,
        };
}
