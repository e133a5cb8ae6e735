/*
 * Make builds the consent modal and wires each button's press to the session. Refresh then
 * reflects the session's state: the recorded answer sets each title and check icon, and the
 * pending save sets which button spins and whether both are enabled. The failure flag controls the
 * error line. The modal listens to session PropertyChanged only between Loaded and Unloaded, and
 * only RecordingConsent and RecordingConsentAnswer trigger a Refresh. Description splits the body
 * text into a leading run, an optional Privacy Policy hyperlink and a trailing run.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Taltenor.App.Windows;

// The recording-consent prompt: one modal with the consent body as its description and
// two buttons side by side (Agree primary, Decline secondary). The recorded answer is
// shown as selected, and both buttons disable while an answer is being saved.
internal static class RecordingConsentModal
{
    // The workspace the consent asks about — named in the title and the member body.
    public static WebModal Make(CallViewContext context, string workspaceName)
    {
        var session = context.Session;
        var l = context.Localization;
        var modal = new WebModal(
            l.Format("room.recording.consent.title", workspaceName),
            null,
            size: WebModalSize.Md,
            description: Description(session, l, workspaceName),
            localization: l);
        // The same dismissal is used when the already-recorded answer is pressed again.
        modal.CloseRequested += session.DismissRecordingConsent;

        var panel = new StackPanel { Spacing = 12 };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var agree = new WebButton
        {
            Variant = WebButtonVariant.Primary,
            SpinsWhileLoading = true,
            Localization = l
        };
        var decline = new WebButton
        {
            Variant = WebButtonVariant.Secondary,
            SpinsWhileLoading = true,
            Localization = l
        };
        // Pairs each button with the answer it stands for, so the press wiring and Refresh treat
        // both buttons through one loop.
        var buttons = new[]
            { (agree, RecordingConsentAnswer.Agreed), (decline, RecordingConsentAnswer.Declined) };

        actions.Children.Add(agree);
        actions.Children.Add(decline);
        panel.Children.Add(actions);

        var errorLine = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText, 400, true, 0);
        errorLine.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(errorLine);
        modal.Body.Children.Add(panel);

        foreach (var (button, answer) in buttons)
        {
            button.Pressed += () =>
            {
                // Picking the answer that is already recorded just closes the prompt;
                // any other answer is saved through the session.
                if (session.RecordingConsentAnswer == answer)
                {
                    session.DismissRecordingConsent();
                    return;
                }
                // The task is discarded; its outcome reaches the modal only through session
                // property changes that call Refresh.
                _ = session.AnswerRecordingConsentAsync(answer);
            };
        }

        // The error line is announced only when a failure first shows.
        bool wasFailed = session.RecordingConsent.Failed;

        void Refresh()
        {
            modal.UpdateHeader(l.Format("room.recording.consent.title", workspaceName));
            var chosen = session.RecordingConsentAnswer;
            var saving = session.RecordingConsent.Saving;
            foreach (var (button, answer) in buttons)
            {
                bool selected = chosen == answer;
                // Say the recorded answer is Agreed: Agree takes the "agreed" title and the check
                // icon, and Decline keeps "decline" with no icon. With no answer, both show their
                // plain verbs.
                button.Title = answer == RecordingConsentAnswer.Agreed
                    ? (selected ? l["room.recording.consent.agreed"] : l["room.recording.consent.agree"])
                    : (selected ? l["room.recording.consent.declined"] : l["room.recording.consent.decline"]);
                button.Icon = selected ? TaltenorIcon.Check : null;
                // saving holds the answer being saved, or null. If it is Declined, only Decline
                // spins, and the next line disables both buttons.
                button.IsLoading = saving == answer;
                // Both disabled while a save is pending.
                button.IsEnabled = saving == null;
            }

            bool failed = session.RecordingConsent.Failed;
            // The text is written even while hidden, so it is already in the current language when
            // a failure shows it.
            errorLine.Text = l["room.recording.consent.error"];
            errorLine.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // Announces only on a false-to-true change. While the failure persists, wasFailed
            // stays true and later refreshes stay silent; once the failure clears, a new one is
            // announced again.
            if (failed && !wasFailed)
                AccessibilityAnnouncer.Announce(modal, l["room.recording.consent.error"], true);
            wasFailed = failed;
        }

        // Property changes other than the two consent properties are ignored.
        void OnSessionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(CallSession.RecordingConsent)
                || args.PropertyName == nameof(CallSession.RecordingConsentAnswer))
            {
                Refresh();
            }
        }

        modal.Loaded += (_, _) =>
        {
            // Subscribing here and unsubscribing in Unloaded means an unloaded modal no longer
            // receives session updates.
            session.PropertyChanged += OnSessionChanged;
            // The session decides which button gets first focus; the focus call is queued on the
            // dispatcher to run after Loaded returns.
            var first = session.RecordingConsent.FocusesAgree ? agree : decline;
            modal.DispatcherQueue.TryEnqueue(() => first.Focus(FocusState.Programmatic));
        };
        modal.Unloaded += (_, _) => session.PropertyChanged -= OnSessionChanged;

        // Runs once so the buttons and error line match the session before the modal is shown.
        Refresh();
        LocalizationEnvironment.Follow(modal, l, Refresh);
        return modal;
    }

    // The description text, with the Privacy Policy part of the body turned into a link.
    private static IReadOnlyList<Inline> Description(
        CallSession session, Localization l, string workspaceName)
    {
        // Members of the workspace get the body naming it; everyone else gets the generic body.
        // Body splits the chosen text into Before, an optional Link and After.
        var parts = RecordingConsentText.Body(session.IsRecordingConsentForWorkspace
            ? l.Format("room.recording.consent.bodyMember", workspaceName)
            : l["room.recording.consent.body"]);
        var inlines = new List<Inline>
        {
            new Run { Text = parts.Before }
        };
        if (parts.Link is { } linkText)
        {
            // The policy link depends on the current language, and its absolute URI doubles as the
            // link's automation id.
            var uri = ShareLinks.PrivacyPolicy(l.Language);
            var link = new Hyperlink { NavigateUri = uri };
            link.Foreground = WebPaint.Brush(Web.InkMuted);
            AutomationProperties.SetAutomationId(link, uri.AbsoluteUri);
            link.Inlines.Add(new Run { Text = linkText });
            inlines.Add(link);
        }
        // Before is always added, even when empty, but an empty After adds no run.
        if (parts.After.Length > 0)
        {
            inlines.Add(new Run { Text = parts.After });
        }
        return inlines;
    }
}
