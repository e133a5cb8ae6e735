/*
 * Supplies the strings for the no-workspace screen, each one a localization key with an English
 * fallback resolved through WindowsWords. Asked turns the time since a join request into a
 * relative phrase.
 */
using System;
using Taltenor.Core.App;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

public static class NoWorkspaceWords
{
    public static string Title(Localization? l) =>
        Text(l, "noWorkspace.title", "You don’t have any workspaces yet");

    public static string Create(Localization? l) => Text(l, "noWorkspace.create", "Create workspace");

    public static string Later(Localization? l) => Text(l, "onboarding.later", "Create later");

    public static string WaitingTitle(Localization? l) =>
        Text(l, "noWorkspace.waitingTitle", "Waiting for approval");

    public static string Waiting(Localization? l) => Text(l, "noWorkspace.waiting", "Waiting");

    public static string Asked(Localization? l, DateTimeOffset askedAt, DateTimeOffset now)
    {
        // A request time in the future is clamped to zero, so it reads as just now.
        var seconds = Math.Max(0, (now - askedAt).TotalSeconds);
        if (seconds < 60)
        {
            return Text(l, "noWorkspace.askedJustNow", "You asked just now");
        }
        var (unit, value) = FigmaPreviewAge.Components(seconds);
        var age = FigmaPreviewAge.Ago(unit, value, l?.Language ?? AppLanguage.En);
        // The localized template is used only when its key resolves to real text; otherwise the
        // English sentence is built around the computed age.
        return Has(l, "noWorkspace.askedWhen") ? l!.Format("noWorkspace.askedWhen", age) : $"You asked {age}";
    }

    private static bool Has(Localization? l, string key)
    {
        if (l is null)
        {
            return false;
        }
        var text = l[key];
        // An empty result, or the key returned unchanged, counts as a missing translation.
        return !string.IsNullOrEmpty(text) && text != key;
    }

    private static string Text(Localization? l, string key, string english) =>
        new WindowsWords(key, english).Text(l);
}
