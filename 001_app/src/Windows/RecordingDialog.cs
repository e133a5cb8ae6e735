/*
 * Builds the recording management dialog. The header carries a timer chip that reopens the consent
 * prompt and the room name; the body holds the recording summary, the action buttons and an error
 * line. Two local flags, isStopping and failed, are shared by Refresh and the Stop handler, and
 * Refresh derives every visible state from them and session.CanRecord. The dialog listens for
 * CanRecord changes only while it is loaded, and Refresh also reruns through
 * LocalizationEnvironment.Follow.
 */
using System;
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

// The recording management dialog: the recording timer chip and the room name in the
// header, the shared recording summary in the body, and the actions below it — Stop and
// Keep recording while recording is allowed, Close alone otherwise.
internal static class RecordingDialog
{
    public static WebModal Make(CallViewContext context)
    {
        var session = context.Session;
        var l = context.Localization;

        // Pressing the chip calls session.ReopenRecordingConsent, and focusable lets it take
        // keyboard focus.
        var chip = new RecordingTimerChip(session, l,
            RecordingSummaryVariant.CallActiveRec, onPress: session.ReopenRecordingConsent,
            focusable: true);
        // Positional arguments; the chip and a RecordingRoomName for the same variant go into the
        // header slots.
        var modal = new WebModal(
            l["room.recording.island.title"],
            null,
            WebModalSize.Md,
            false,
            null,
            null,
            l,
            chip,
            new RecordingRoomName(session, RecordingSummaryVariant.CallActiveRec),
            22);

        // Only the dialog's closures read or write these flags; they reset each time Make builds a
        // new dialog.
        bool isStopping = false;
        bool failed = false;
        // Closing only clears the session's dialog flag; it does not touch the recording.
        modal.CloseRequested += () => session.IsRecordingDialogOpen = false;

        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        // The summary's callback calls session.AllowRecording.
        panel.Children.Add(new RecordingSummaryBody(
            session, l, RecordingSummaryVariant.CallActiveRec, 6,
            () => session.AllowRecording(), true));
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(0, 24, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var stop = new WebButton { Variant = WebButtonVariant.Danger, SpinsWhileLoading = true, Localization = l };
        var keep = new WebButton { Variant = WebButtonVariant.Secondary, Localization = l };
        var close = new WebButton { Variant = WebButtonVariant.Secondary, Localization = l };
        // Keep and Close both just request a close, so either ends in the CloseRequested handler
        // above.
        keep.Pressed += modal.RequestClose;
        close.Pressed += modal.RequestClose;
        actions.Children.Add(stop);
        actions.Children.Add(keep);
        actions.Children.Add(close);
        panel.Children.Add(actions);
        var errorLine = WebSurfaces.Text("", MacFace.Ui, 16, Web.DangerText, 400, true, 0);
        errorLine.HorizontalAlignment = HorizontalAlignment.Left;
        errorLine.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(errorLine);
        modal.Body.Children.Add(panel);

        void Refresh()
        {
            modal.UpdateHeader(l["room.recording.island.title"]);
            // While recording is allowed: Stop + Keep recording, Enter on Stop.
            // Otherwise Close alone — the stop control is never reachable then.
            bool canRecord = session.CanRecord;
            stop.Visibility = canRecord ? Visibility.Visible : Visibility.Collapsed;
            keep.Visibility = canRecord ? Visibility.Visible : Visibility.Collapsed;
            close.Visibility = canRecord ? Visibility.Collapsed : Visibility.Visible;
            stop.Title = isStopping ? l["room.recording.stop.pending"] : l["room.recording.stop.confirm"];
            stop.IsLoading = isStopping;
            keep.Title = l["room.recording.island.keep"];
            keep.IsEnabled = !isStopping;
            close.Title = l["common.close"];
            // With recording not allowed there is no default button, and initial focus falls to
            // Close, the only visible action.
            modal.DefaultButton = canRecord ? stop : null;
            modal.InitialFocus = canRecord ? stop : close;
            // The modal's busy state mirrors the pending stop.
            modal.IsBusy = isStopping;
            errorLine.Text = l["room.recording.stop.error"];
            errorLine.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        }

        // A failed stop shows the error line and announces it; a successful one closes the dialog.
        stop.Pressed += async () =>
        {
            // Stops a second press from starting another stop while one is awaited.
            if (isStopping) return;
            isStopping = true;
            failed = false;
            // Refreshing before the await makes Stop spin, disables Keep and marks the modal busy
            // for the whole call.
            Refresh();
            try
            {
                await session.StopRecordingConfirmedAsync();
                // Success skips Refresh: the flags are reset, IsBusy is cleared directly, and the
                // session is told the dialog is closed.
                isStopping = false;
                modal.IsBusy = false;
                session.IsRecordingDialogOpen = false;
            }
            catch (Exception)
            {
                // Any exception leaves the dialog open with the error line visible and Keep
                // enabled again. A later press clears failed before retrying.
                failed = true;
                isStopping = false;
                Refresh();
                AccessibilityAnnouncer.Announce(modal, l["room.recording.stop.error"], true);
            }
        };

        // Attached only between Loaded and Unloaded, through the two handlers below.
        void RefreshForState(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only whether recording is allowed changes the dialog's rows or default button.
            if (args.PropertyName == nameof(CallSession.CanRecord))
            {
                Refresh();
            }
        }

        modal.Loaded += (_, _) => session.PropertyChanged += RefreshForState;
        modal.Unloaded += (_, _) => session.PropertyChanged -= RefreshForState;

        // Sets every title and visibility before the dialog is returned, since the buttons start
        // untitled.
        Refresh();
        LocalizationEnvironment.Follow(modal, l, Refresh);
        return modal;
    }
}
