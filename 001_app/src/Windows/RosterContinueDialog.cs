/*
 * Builds a modal that offers two answers to the session's roster-continue event: keep the current
 * meeting or start a new one. Local state shared by the closures records which answer is pending
 * and whether the last attempt failed. Only Redraw turns that state into button spinners, enabled
 * flags, the busy flag and the error line. Press sends the choice through PressRosterChangeAsync
 * and closes the prompt on success, or shows and announces the error on failure. Redraw runs
 * before the modal is returned, on culture changes and, while loaded, whenever the session's
 * RosterContinueEvent changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;
using System.ComponentModel;
using Windows.Graphics;
using Windows.UI;

namespace Taltenor.App.Windows;

internal static class RosterContinueDialog
{
    public static DesignSystem.WebModal Make(CallViewContext context)
    {
        var l = context.Localization;
        var session = context.Session;

        var sentence = DesignSystem.WebSurfaces.Text("", DesignSystem.MacFace.Ui, 16, Web.InkSubtle, 400, true);
        sentence.HorizontalAlignment = HorizontalAlignment.Left;
        sentence.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        sentence.LineHeight = 24;
        // The sentence is the modal's center content; Redraw fills its text from the session
        // event.
        var modal = new DesignSystem.WebModal(l["room.recording.roster.confirmTitle"], null, DesignSystem.WebModalSize.Md, localization: l, center: sentence);

        RosterChangePress? pressing = null;
        TextBlock? errorLine = null;
        var failed = false;

        var body = new StackPanel();
        var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The primary button gets twice the secondary's width (2* against 1*).
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        var keep = new DesignSystem.WebButton { Variant = DesignSystem.WebButtonVariant.Secondary, SpinsWhileLoading = true, FillsWidth = true, Localization = l };
        var fresh = new DesignSystem.WebButton { Variant = DesignSystem.WebButtonVariant.Primary, SpinsWhileLoading = true, FillsWidth = true, Localization = l };
        Grid.SetColumn(fresh, 1);
        row.Children.Add(keep);
        row.Children.Add(fresh);
        body.Children.Add(row);
        errorLine = DesignSystem.WebSurfaces.Text("", DesignSystem.MacFace.Ui, 16, Web.DangerText, 400, true);
        errorLine.HorizontalAlignment = HorizontalAlignment.Left;
        errorLine.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(errorLine);
        modal.Body.Children.Add(body);
        modal.InitialFocus = fresh;

        // Dismissing the modal closes the prompt on the session without sending a choice.
        modal.CloseRequested += () => session.CloseRosterContinue();

        void Redraw()
        {
            modal.UpdateHeader(l["room.recording.roster.confirmTitle"], null);
            // When no event is present, the previous sentence is left as it was.
            if (session.RosterContinueEvent is { } evt)
            {
                sentence.Text = new RosterText(evt, l).Confirm;
            }
            keep.Title = l["room.recording.roster.continue"];
            fresh.Title = l["room.recording.roster.newMeeting"];
            // At most one button spins, the one matching the pending outcome, and both are
            // disabled while any press is pending.
            keep.IsLoading = pressing == RosterChangePress.Continue;
            fresh.IsLoading = pressing == RosterChangePress.New;
            keep.IsEnabled = pressing is null;
            fresh.IsEnabled = pressing is null;
            modal.IsBusy = pressing is not null;
            errorLine.Text = l["room.recording.roster.error"];
            errorLine.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        }

        async void Press(RosterChangePress outcome)
        {
            // A second press while one is pending is ignored, whichever button it comes from.
            if (pressing is not null) return;
            // Clearing failed hides an earlier error while the retry runs.
            pressing = outcome; failed = false;
            Redraw();

            try
            {
                await session.PressRosterChangeAsync(outcome);
                // Busy is cleared before closing without calling Redraw, so the pressed button
                // keeps its spinner as the prompt closes.
                pressing = null; modal.IsBusy = false;
                session.CloseRosterContinue();
            }
            catch (Exception)
            {
                // Any exception counts as a failure: the buttons become usable again for a retry
                // and the error line appears.
                failed = true;
                pressing = null;
                Redraw();
                // Assertive so the narrator interrupts whatever it is reading to speak the error.
                AccessibilityAnnouncer.Announce(modal, l["room.recording.roster.error"], assertive: true);
            }
        }

        keep.Pressed += () => Press(RosterChangePress.Continue);
        fresh.Pressed += () => Press(RosterChangePress.New);

        void OnSessionChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(CallSession.RosterContinueEvent)) Redraw();
        }
        // Subscribing only while loaded means the session holds no handler for a modal that isn't
        // in the tree.
        modal.Loaded += (_, _) => session.PropertyChanged += OnSessionChanged;
        modal.Unloaded += (_, _) => session.PropertyChanged -= OnSessionChanged;

        Redraw();
        Preferences.LocalizationEnvironment.Follow(modal, l, Redraw);
        return modal;
    }
}
