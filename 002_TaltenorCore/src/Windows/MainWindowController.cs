namespace Taltenor.Core.Windows;

using DesignSystem;

/// <summary>
/// Frame keys and sizes of the main workspace window, out of and in a call.
/// </summary>
public static class MainWindowController
{
    // Preference keys for the saved window frame, out of and in a call.
    public const string OutOfCallFrameKey = "mainWindowOutOfCallFrame";
    public const string InCallFrameKey = "mainWindowInCallFrame";
    public static string FrameKey(bool inCall) => inCall ? InCallFrameKey : OutOfCallFrameKey;

    // Launch sizes and minimum sizes, out of and in a call.
    public static readonly CGSize OutOfCallSize = new(1184, 668);
    public static readonly CGSize OutOfCallMinimumSize = new(920, 560);
    public static readonly CGSize InCallSize = new(1200, 800);
    public static readonly CGSize InCallMinimumSize = new(880, 560);
    /// <summary>
    /// Against the out-of-call floor of 920 by 560, a saved 900 by 700 frame fails on width alone
    /// and opens at 1184 by 668. A frame exactly at the floor passes.
    /// </summary>
    public static CGSize MinimumSize(bool inCall) => inCall ? InCallMinimumSize : OutOfCallMinimumSize;

    // A restored frame narrower or shorter than the floor returns to
    // the launch default rather than opening under the constraint.
    public static bool IsRestorable(CGRect frame, CGSize minimum) =>
        frame.Width >= minimum.Width && frame.Height >= minimum.Height;
}
