/*
 * Size, presence-status and badge vocabularies for avatars and participant bubbles, as plain enums
 * without wire strings.
 */
namespace Taltenor.Core.DesignSystem;

public enum WebAvatarSize
{
    Xs,
    Sm,
    Md,
    Lg,
    Xl,
}

public enum WebAvatarStatus
{
    Online,
    Offline,
    Speaking,
    Busy,
}

/// <summary>The badge a participant bubble shows.</summary>
public enum BubbleBadgeKind
{
    Screen,
    MicrophoneOff,
    Muted,
    Room,
}
