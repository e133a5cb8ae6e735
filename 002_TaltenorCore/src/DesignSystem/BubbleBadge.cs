using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// One small status pictogram chip on an orb — mute, screen share, hand raised,
/// local mute — placed at a given centre on the orb.
///
/// <para>
/// <b>A record, deliberately, and for the same reason <see cref="BubbleState"/> is
/// one.</b> Value equality lets a freshly built badge compare equal to an earlier
/// one holding the same facts.
/// </para>
/// </summary>
public sealed record BubbleBadge(
    BubbleBadgeKind Kind,
    TaltenorIcon Icon,
    CGPoint Center,
    double Diameter,
    TaltenorColor Background,
    TaltenorColor Foreground);

// BubbleBadgeKind, the badge types, is declared in TaltenorCore/DesignSystem/WebAvatar.cs.
