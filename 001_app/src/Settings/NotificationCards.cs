using System.Diagnostics.CodeAnalysis;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Notifications;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Settings;

/// <summary>
/// The Notifications pane's cards (Settings/NotificationCards.swift).
/// </summary>
internal static class NotificationCards
{
    /// <summary>The pane's three cards, in order: system notifications, email and Slack
    /// status, each built once.</summary>
    [SuppressMessage("Maintainability", "CA1502", Justification = "Three render-once cards, like the Swift `content`")]
    public static IEnumerable<FrameworkElement> Build(SettingsModels models)
    {
        var l = models.Localization;
        yield return SystemCard(models);
        // The email group: Meeting notes
        // and Product updates.
        var toggles = new List<(WebSwitch, Func<Taltenor.Core.Preferences.Preferences, bool>)>();
        var email = new WebCard(l["settings.emailNotifications.title"],
            headingSize: 14);
        var emailRows = new StackPanel { Spacing = 20 };
        emailRows.Children.Add(Toggle(models,
            l["settings.emailNotifications.meetingNotes"],
            l["settings.emailNotifications.meetingNotesHint"],
            p => p.MeetingNotesEmails,
            (p, v) => p with { MeetingNotesEmails = v }, toggles));
        emailRows.Children.Add(Toggle(models,
            l["settings.emailNotifications.productUpdates"],
            l["settings.emailNotifications.productUpdatesHint"],
            p => p.ProductUpdateEmails,
            (p, v) => p with { ProductUpdateEmails = v }, toggles));
        email.Body.Children.Add(emailRows);
        // Re-read the toggles when preferences change elsewhere — Settings can be open
        // while the user signs in, where the Swift's withObservationTracking does
        // the same, unsubscribing once the view leaves the Page.
        email.Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription across repeated Loaded events.
            models.Preferences.PropertyChanged -= OnPreferences;
            models.Preferences.PropertyChanged += OnPreferences;
        };
        email.Unloaded += (_, _) => models.Preferences.PropertyChanged -= OnPreferences;
        yield return email;
        var slack = new WebCard(l["settings.slackStatus.title"],
            headingSize: 14);
        slack.Body.Children.Add(Toggle(models,
            l["settings.slackStatus.toggle"],
            l["settings.slackStatus.toggleHint"],
            p => p.SlackStatusEnabled, (p, v) => p with { SlackStatusEnabled = v }, toggles));
        yield return slack;
        void OnPreferences(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only a replacement of the whole Preferences value triggers a re-read.
            if (args.PropertyName != "Preferences") return;
            email.DispatcherQueue.TryEnqueue(() =>
            {
                foreach (var (toggle, read) in toggles) toggle.IsOn = read(models.Preferences.Preferences);
            });
        }
    }

    /// <summary>The error line under a card — red body text scaled with the
    /// window like the cards' own. Over-the-wire text is rendered raw, portal HTML,
    /// newlines and all, and a failure that changes the copy is announced
    /// through a live region.</summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
        Justification = "(618c2b1d) The user's over-the-wire words, not Swift copy")]
    public static TextBlock? ErrorLine(SettingsModels models)
    {
        // With no error, null is returned and nothing is placed under the card.
        if (models.Preferences.LastError is not { } message) return null;
        var text = WebSurfaces.Text(message, MacFace.Ui, 12, Web.DangerText, wrap: true);
        LiveRegion.Set(text, AutomationLiveSetting.Polite);
        return text;
    }

    /// <summary>Set a card text's line height and nudge the text to its measured
    /// mid-x-height (1.011·size + (lineHeight − 1.364·size)/2), measured against
    /// 0.7412023460410557 of the line height; a drift under a thousandth of a pixel
    /// takes no transform.</summary>
    private static void BoardLine(TextBlock text, double size, double lineHeight)
    {
        // At size 12 on a 17 line: centre = 12.132 + (17 − 16.368)/2 = 12.448, against 0.7412…·17
        // ≈ 12.600, so the text moves up about 0.152 px. At 18 on a 24 line it moves down about
        // 0.133 px.
        var centre = 1.011 * size + (lineHeight - 1.3639999999999999 * size) / 2;
        text.LineHeight = lineHeight;
        var drift = centre - 0.7412023460410557 * lineHeight;
        // A null transform also clears any shift from an earlier call.
        text.RenderTransform = Math.Abs(drift) < 0.001 ? null : new TranslateTransform { Y = drift };
    }

    private static StackPanel Toggle(
        SettingsModels models, string label, string hint,
        Func<Taltenor.Core.Preferences.Preferences, bool> read,
        Func<Taltenor.Core.Preferences.Preferences, bool, Taltenor.Core.Preferences.Preferences> write,
        List<(WebSwitch, Func<Taltenor.Core.Preferences.Preferences, bool>)> toggles)
    {
        var toggle = new WebSwitch(label, read(models.Preferences.Preferences), models.Localization);
        // The switch shows its new state at once, and the saved value follows.
        toggle.Toggled += on => models.Preferences.UpdateAsync(p => write(p, on));
        // Registered so that OnPreferences can re-read this switch.
        toggles.Add((toggle, read));
        return SettingsView.Switched(toggle, hint);
    }

    /// <summary>The system-notifications card: WindowsNotifications.swift's five states
    /// with their two-line copy, kept fresh when the app comes back from System
    /// Settings, and the Allow card until the user has been asked.</summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
        Justification = "(618c2b1d) SystemNotificationsCard.Text renders the user's raw over-the-wire English text, not Swift copy")]
    private static WebCard SystemCard(SettingsModels models)
    {
        var l = models.Localization;
        var card = new WebCard(SystemNotificationsCard.Title(l), headingSize: 14)
        {
            CornerStyle = RoundedCornerStyle.Continuous,
        };
        // The heading sits on the H1 line (18px/24).
        if (card.Heading is { } heading) BoardLine(heading, 18, 24);
        var stack = new StackPanel { Spacing = 10 };
        card.Body.Children.Add(stack);
        void Repaint()
        {
            // Each repaint rebuilds the card's contents from scratch, so a state that drops its
            // button loses it.
            stack.Children.Clear();
            // The state is read fresh on every repaint, never cached.
            var state = models.NotificationSetting();
            var text = WebSurfaces.Text(SystemNotificationsCard.Text(state, l), MacFace.Ui, 12, Web.InkMuted, wrap: true);
            BoardLine(text, 12, 17);
            stack.Children.Add(text);
            // A button appears only for states whose copy provides one.
            if (SystemNotificationsCard.Button(state, l) is { } label)
            {
                var button = new WebButton
                {
                    Title = label,
                    Variant = WebButtonVariant.Secondary,
                    Size = WebControlSize.Sm,
                    Localization = l,
                };
                button.Pressed += models.OpenNotificationSettings;
                stack.Children.Add(button);
            }
        }

        Repaint();
        // The activation MessageBus: Settings refreshes when the app returns to the
        // foreground (watcher.swift:251) — a user who has just decided must not be asked
        // again, which the refresh keeps the card in step with.
        Action repaint = Repaint;
        // Removing before adding keeps a single activation subscription across repeated Loaded
        // events.
        card.Loaded += (_, _) =>
        {
            models.Activation.Activated -= repaint;
            models.Activation.Activated += repaint;
        };
        card.Unloaded += (_, _) => models.Activation.Activated -= repaint;
        return card;
    }
}

/// <summary>
/// The Arm-build card on General: shown only when the x64 build is
/// emulated on an Arm machine, with a button to its downloads page. The words
/// here are the crate's wording, since phase one built the card.
/// </summary>
internal static class ArmBuildCard
{
    public static readonly WindowsWords Title = new(
        "windowsApp.armBuild.title", "This is the x64 build");
    public static readonly WindowsWords Body = new(
        "windowsApp.armBuild.body", "It is running through emulation on a PC that has its own Arm build, which is faster. Download the Arm build and install it. It replaces this one.");
    public static readonly WindowsWords Download = new(
        "windowsApp.armBuild.download", "Download the Arm build");

    /// <summary>The downloads page (the website's, the Arm file listed second,
    /// manual, no updater). The origin comes from the one resolved launch config
    /// (as Links does) rather than baking the tenant's .env into the client.</summary>
    public static Uri DownloadsLink => new(Taltenor.Core.APIClient.AppEnvironment.WebBaseUrl, "downloads");

    /// <summary>
    /// Opens the downloads page — the x64 notice card and the Settings
    /// card share this one action.
    /// </summary>
    public static void OpenDownloads()
    {
        // The launch is not awaited, and its result is not observed.
        _ = global::Windows.System.Launcher.LaunchUriAsync(DownloadsLink);
    }

    /// <summary>The card: its title and body in the card's line squaring, and the button to the downloads page.</summary>
    public static WebCard Make(Localization l, Action openDownloads)
    {
        var card = new WebCard(Title.Text(l), headingSize: 14);
        var body = WebSurfaces.Text(Body.Text(l), MacFace.Ui, 12, Web.InkMuted, wrap: true);
        Line(body, 12, 17);
        card.Body.Children.Add(body);
        // Left-aligned so the button keeps its own width instead of stretching across the card.
        var download = new WebButton { Title = Download.Text(l), Variant = WebButtonVariant.Secondary, Size = WebControlSize.Sm, Localization = l, HorizontalAlignment = HorizontalAlignment.Left };
        download.Pressed += openDownloads;
        card.Body.Children.Add(download);
        return card;
    }

    /// <summary>The card's line squaring, the same as the notification cards' text.</summary>
    private static void Line(TextBlock text, double size, double lineHeight)
    {
        // Keep these numbers the same as BoardLine in NotificationCards, or this card's text sits
        // differently from the notification cards' text.
        var centre = 1.011 * size + (lineHeight - 1.3639999999999999 * size) / 2;
        text.LineHeight = lineHeight;
        var drift = centre - 0.7412023460410557 * lineHeight;
        text.RenderTransform = Math.Abs(drift) < 0.001 ? null : new TranslateTransform { Y = drift };
    }
}
