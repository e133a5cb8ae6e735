using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Numbers where the chat sheet and the notch meet, shared by every shell.
/// </summary>
public static class ChatSheetGeometry
{
    public const double ContentLeft = 96;
    public const double ContentRight = 24;
    public const double HeaderHeight = 60;
    public const double ComposerBottom = 92;
    public const double ComposerMinHeight = 96;
    public const double TypingHeight = 20;
    /// <summary>
    /// With AboveTop, a 120-point popover and this 8-point gap give a top offset of -128, which
    /// places the popover above its anchor.
    /// </summary>
    public const double MeetingPopoverGap = 8;

    public static double Width(double window) => CallViewLayout.ChatSheetWidth(window);

    /// <summary>The top offset that places a popover of the given height above its anchor.</summary>
    public static double AboveTop(double popoverHeight, double gap) => -gap - popoverHeight;
}
