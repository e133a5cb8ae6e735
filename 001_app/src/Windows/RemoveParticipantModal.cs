/*
 * Builds the confirmation modal for removing one participant from the call. Closing it by any
 * route clears the session's pending removal. Remove runs the session's removal call, guarded
 * against overlapping presses, and on success clears the pending removal. Any failure is kept and
 * shown in an inline error row. A shared UpdateState call sets the error text and the busy state
 * of the buttons and modal, and Refresh reapplies the localized texts whenever the language
 * changes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using static Taltenor.Core.DesignSystem.Web;

namespace Taltenor.App.Windows;

/// <summary>
/// The remove-participant confirmation. The session raises it; this view lays it out
/// and performs the removal for the named participant, with an inline error row that
/// stays while Remove retries.
/// </summary>
internal static class RemoveParticipantModal
{
    public static WebModal Make(CallViewContext context, ParticipantMenuModel participant)
    {
        var session = context.Session;
        var l = context.Localization;
        var modal = new WebModal(
            l.Format("room.participantMenu.removeTitle", participant.DisplayName),
            l["room.participantMenu.removeBody"], default, false, null, null, l);
        modal.CloseRequested += () => session.PendingRemoval = null; // Cancel, Escape, and Close
        // State captured by the Remove handler, UpdateState and Refresh, which all share this one
        // modal's closure.
        var isRemoving = false;
        APIError? failure = null;

        var errorLine = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText, 400, true);
        errorLine.HorizontalAlignment = HorizontalAlignment.Left;
        LiveRegion.Set(errorLine, AutomationLiveSetting.Polite, true);
        modal.Body.Children.Add(errorLine);

        var cancel = new WebButton { Variant = WebButtonVariant.Ghost };
        cancel.Pressed += modal.RequestClose;
        var remove = new WebButton { Variant = WebButtonVariant.Danger, Localization = l };
        modal.SetFooter(cancel, remove);
        modal.DefaultButton = remove;
        remove.Pressed += async () =>
        {
            // Ignores presses while a removal is in flight, so the participant is removed only
            // once per attempt.
            if (isRemoving) return;
            isRemoving = true;
            // The previous failure is cleared before retrying, and the row shows whatever
            // MessageKey maps a null failure to.
            failure = null;
            UpdateState();
            try
            {
                await session.RemoveParticipantAsync(participant.Identity);
                isRemoving = false;
                UpdateState();
                // Only a successful removal clears the pending removal here; on failure the modal
                // stays with the error shown.
                session.PendingRemoval = null;
            }
            catch (APIError error)
            {
                failure = error;
                isRemoving = false;
                UpdateState();
            }
            catch (Exception error)
            {
                // Non-API exceptions are wrapped with status 0 and their message so MessageKey can
                // map them like API errors.
                failure = new APIError(0, error.Message);
                isRemoving = false;
                UpdateState();
            }
        };

        void Refresh()
        {
            modal.UpdateHeader(l.Format("room.participantMenu.removeTitle", participant.DisplayName),
                l["room.participantMenu.removeBody"]);
            cancel.Title = l["common.cancel"];
            remove.Title = l["room.participantMenu.removeConfirm"];
            // Re-runs UpdateState so the error text is translated again after a language change.
            UpdateState();
        }

        void UpdateState()
        {
            var key = ParticipantRemoval.MessageKey(failure);
            // A null key means there is nothing to report, so the row collapses and takes no
            // space.
            errorLine.Text = key == null ? "" : l[key];
            errorLine.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
            cancel.IsEnabled = !isRemoving;
            remove.IsLoading = isRemoving;
            modal.IsBusy = isRemoving;
        }

        Refresh();
        LocalizationEnvironment.Follow(modal, l, Refresh);
        return modal;
    }
}
