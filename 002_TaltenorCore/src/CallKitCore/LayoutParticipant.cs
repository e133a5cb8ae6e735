using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The layout's view of a participant — its identity and fixed colors.
/// </summary>
public interface ILayoutParticipant
{
    /// <summary>The participant's stable identity.</summary>
    string Id { get; }

    /// <summary>The avatar hue in degrees.</summary>
    double Hue { get; }

    /// <summary>The bubble gradient pair.</summary>
    BubbleGradients.Paint BubbleGradient { get; }
}
