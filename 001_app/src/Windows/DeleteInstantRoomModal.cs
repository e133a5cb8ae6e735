/*
 * Builds a confirmation modal for deleting a room. It shows how many occupants the room has and
 * what deleting it does, plus an error line that is visible only when there is an error. Pressing
 * delete awaits WorkspaceStore.DeleteRoomAsync: success closes the modal, while any exception
 * becomes localized text through DeleteRoomFailure.Text and the modal stays open. The captured
 * isDeleting flag and error string are the only state, and Render copies them onto the buttons and
 * the error line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>
/// The prompt that ends an instant room. Anyone in it is disconnected at once, so the modal says how many are in the room
/// and asks for one deliberate step.
/// </summary>
internal static class DeleteInstantRoomModal
{
    /// <param name="initialError">A failure to show as soon as the prompt opens, or null.</param>
    public static WebModal Make(Localization l, Room room, int occupantCount, string? initialError, WorkspaceStore workspaces, Action onClose)
    {
        var modal = new WebModal(title: l["workspace.deleteRoom.title"], description: room.Name, WebModalSize.Sm, localization: l);
        modal.CloseRequested += onClose;

        var isDeleting = false;
        var error = initialError;

        var body = new StackPanel { Spacing = 4 };
        var occupied = WebSurfaces.Text("", MacFace.Ui, 14, Web.Ink);
        var consequences = WebSurfaces.Text("", MacFace.Ui, 14, Web.InkMuted);
        var errorLine = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText);
        errorLine.Margin = new Thickness(0, 12, 0, 0);
        // The error line is a polite live region, so assistive technology announces a new failure
        // without moving focus.
        LiveRegion.Set(errorLine, AutomationLiveSetting.Polite, true);
        body.Children.Add(occupied);
        body.Children.Add(consequences);
        body.Children.Add(errorLine);
        modal.Body.Children.Add(body);

        var cancel = new WebButton { Variant = WebButtonVariant.Ghost };
        cancel.Pressed += modal.RequestClose;
        var delete = new WebButton { Variant = WebButtonVariant.Danger, Localization = l };
        modal.SetFooter(cancel, delete);

        void Localize()
        {
            modal.UpdateHeader(l["workspace.deleteRoom.title"], null);
            // occupantCount is fixed when the modal is made, so this line is not refreshed while
            // the modal stays open.
            occupied.Text = l.FormatCount("workspace.deleteRoom.occupied", occupantCount);
            consequences.Text = l["workspace.deleteRoom.consequences"];
            cancel.Title = l["common.cancel"];
            delete.Title = l["workspace.deleteRoom.confirm"];
        }

        void Render()
        {
            errorLine.Text = error ?? "";
            // Collapsing the line when there is no error keeps its 12-pixel top margin from
            // leaving a gap.
            errorLine.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
            // Cancel is disabled while the request runs, so the prompt cannot be dismissed through
            // it mid-delete.
            cancel.IsEnabled = !isDeleting;
            delete.IsLoading = isDeleting;
            modal.IsBusy = isDeleting;
        }

        async void Delete()
        {
            // A second press during a running delete is ignored.
            if (isDeleting)
            {
                return;
            }
            isDeleting = true;
            Render();
            try
            {
                await workspaces.DeleteRoomAsync(room);
                // The busy state is cleared and rendered before the close is requested.
                isDeleting = false;
                Render();
                modal.RequestClose();
            }
            catch (System.Exception failure)
            {
                error = DeleteRoomFailure.Text(failure, l);
                isDeleting = false;
                Render();
            }
        }

        delete.Pressed += Delete;

        Localize();
        Render();
        LocalizationEnvironment.Follow(modal, l, Localize);
        return modal;
    }
}
