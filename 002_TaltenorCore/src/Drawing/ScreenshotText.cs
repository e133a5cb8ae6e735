using Taltenor.Core.Preferences;

namespace Taltenor.Core.Drawing;

/// <summary>
/// What a taken screenshot says and what the file is called, the same on every platform.
/// </summary>
public static class ScreenshotText
{
    /// <summary>The announcement of a taken screenshot, with the screen name where one is given
    /// and without it otherwise. (localized)</summary>
    public static string Body(Localization l, string owner, string? screen, string by) =>
        screen is { Length: > 0 }
            ? l.Format("chat.screenshot.named", owner, screen, by)
            : l.Format("chat.screenshot.plain", owner, by);

    /// <summary>"Screenshot 1970-01-01 at 00.00.00.png" - nothing to clean out of any file name character, which is
    /// why it can be built the same way everywhere.</summary>
    public static string FileName(DateTime localNow) =>
        localNow.ToString("'Screenshot 'yyyy'-'MM'-'dd' at 'HH'.'mm'.'ss'.png'", System.Globalization.CultureInfo.InvariantCulture);
}
