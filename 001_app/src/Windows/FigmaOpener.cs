using System;
using Microsoft.Win32;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>
/// The shared click target for a Figma link. Only http and https links are opened: in the
/// installed Figma desktop app when the link maps to an app URL, otherwise with the default
/// browser.
/// </summary>
public static class FigmaOpener
{
    public static void Open(string url)
    {
        // Relative URLs and any scheme besides http or https are dropped here, so nothing is
        // launched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var web) || (web.Scheme != "http" && web.Scheme != "https"))
            return;
        if (OpenInApp(url)) return;
        _ = Launcher.LaunchUriAsync(web);
    }

    private static bool OpenInApp(string url)
    {
        var app = Taltenor.Core.Windows.FigmaAppLink.AppUrl(url);
        if (app == null || !IsFigmaInstalled()) return false;
        // Only a figma-scheme result goes to the app; anything else falls back to the browser.
        if (!Uri.TryCreate(app, UriKind.Absolute, out var uri) || uri.Scheme != "figma") return false;
        _ = Launcher.LaunchUriAsync(uri);
        return true;
    }

    // The URL Protocol value is what routes figma:// links to the desktop app.
    private static bool IsFigmaInstalled()
    {
        // Registry errors also mean not installed, so the browser is used.
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey("figma");
            if (key?.GetValue("URL Protocol") == null) return false;
            using var command = key.OpenSubKey(@"shell\open\command");
            var value = command?.GetValue(null) as string;
            // A protocol key with an empty open command counts as not installed.
            return value is { Length: > 0 };
        }
        catch (Exception) { return false; }
    }
}
