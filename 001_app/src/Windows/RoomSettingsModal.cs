/*
 * Builds the settings modal for one room: a form for its name and slug with a save button, and
 * below it a separate delete area that needs a second confirming press. Make keeps the edit text,
 * save error and saving flag as local variables captured by closures. Every edit or save step
 * calls Refresh, which derives helper text, warning visibility, save enablement and the modal's
 * busy flag from a fresh RoomSettingsDraft. The nested danger zone holds its own confirm and
 * delete state and reports each change back through its Changed callback. A successful delete
 * requests the modal's close.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

// A room's settings: its name, and its address relative to the workspace.
//
// It does two things on one surface: it edits the room's name and slug, and it
// holds the destroy affordance, kept apart and deliberately harder.
internal static class RoomSettingsModal
{
    // The modal's own content — the form above and the destroy control below,
    // joined by a 24px gap. It owns the draft fields and the save lifecycle, because that
    // needs the workspace store.
    public static WebModal Make(Localization l, Room room, string workspaceSlug, WorkspaceStore workspaces, Action onClose)
    {
        var modal = new WebModal(l["workspace.roomSettings.title"], size: WebModalSize.Sm, localization: l);
        modal.CloseRequested += onClose;

        // The draft is seeded once from the room; the user's in-progress edit after that is never
        // overwritten by a later live snapshot of the same room.
        var nameText = room.Name;
        var slugText = room.Slug;

        string? saveError = null;
        var isSaving = false;

        // Each call asks RoomSettingsDraft.CurrentRoom for the room again, so every draft is built
        // from a new lookup rather than from the room captured at open time.
        Room current() => RoomSettingsDraft.CurrentRoom(workspaces, room);
        void closePanel() => modal.RequestClose();

        // closePanel is the zone's delete callback, so a completed delete ends by asking the modal
        // to close.
        var danger = new RoomDangerZone(l, room, workspaces, closePanel);

        var content = new StackPanel { Spacing = 24 };
        var fields = new StackPanel { Spacing = 16 };
        var name = new WebInput { Text = room.Name };
        var rest = new StackPanel { Spacing = 8 };
        var slug = new WebInput { Text = room.Slug };
        // Starts empty; Redraw fills in the text and Refresh shows it only while the slug differs,
        // and the polite live region lets screen readers announce it when it appears.
        var warning = WebSurfaces.Text("", MacFace.Ui, 14, Web.WarningText, 400, italic: true);
        warning.HorizontalAlignment = HorizontalAlignment.Left;
        LiveRegion.Set(warning, AutomationLiveSetting.Polite);
        rest.Children.Add(slug);
        rest.Children.Add(warning);
        fields.Children.Add(name);
        fields.Children.Add(rest);
        content.Children.Add(fields);
        content.Children.Add(danger);

        modal.Body.Children.Add(content);

        var close = new WebButton { Variant = WebButtonVariant.Ghost };
        close.Pressed += modal.RequestClose;
        var save = new WebButton { Localization = l };
        modal.SetFooter(close, save);

        // A new draft is built on each call from the current field text and room, so it never
        // holds stale state between calls.
        RoomSettingsDraft draft() => new(nameText, slugText, current());

        // Only sets localized strings and touches no edit state, so it can run again at any time
        // without disturbing the user's input.
        void Redraw()
        {
            modal.UpdateHeader(l["workspace.roomSettings.title"], null);
            name.Label = l["workspace.roomSettings.nameLabel"];
            slug.Label = l["workspace.roomSettings.slugLabel"];
            warning.Text = l["workspace.roomSettings.slugWarning"];
            close.Title = l["common.close"];
            save.Title = l["workspace.roomSettings.save"];
            danger.Redraw();
        }

        // Every state change ends here. The modal counts as busy while either a save or a delete
        // is running.
        void Refresh()
        {
            var d = draft();

            slug.HelperText = d.Helper(workspaceSlug);
            slug.ErrorText = saveError;
            warning.Visibility = d.SlugChanged ? Visibility.Visible : Visibility.Collapsed;
            save.IsEnabled = d.CanSave;
            save.IsLoading = isSaving;
            modal.IsBusy = isSaving || danger.IsDeleting;
        }

        // Enter in either field and the save button all land here. The isSaving check drops a
        // second submit that arrives while a save is still awaiting the store.
        async void Save()
        {
            var d = draft();
            if (!d.CanSave || isSaving) return;
            isSaving = true;
            // Refreshing before the await shows the loading state and marks the modal busy for the
            // whole round trip.
            Refresh();
            try
            {
                var (newName, newSlug) = d.Changes;
                await workspaces.SaveAsync(d.Current, newName, newSlug);
                // The error is cleared only when the save succeeds; a failure replaces it with
                // localized text from RoomSettingsFailure.
                saveError = null;
            }
            catch (Exception error)
            {
                saveError = RoomSettingsFailure.SaveText(error, l);
            }
            // Reached on both paths, so the button is re-armed whether the save worked or failed.
            isSaving = false;
            Refresh();
        }

        // Editing either field drops the previous save error, so an old message never sits under
        // new text.
        name.TextChanged += text => { nameText = text; saveError = null; Refresh(); };
        slug.TextChanged += text => { slugText = text; saveError = null; Refresh(); };
        name.Submitted += Save;
        slug.Submitted += Save;
        save.Pressed += Save;
        // This is assigned after the zone's constructor has already run its own Refresh with no
        // callback set. The Refresh call below covers that first pass.
        danger.Changed = Refresh;

        Redraw();
        Refresh();
        LocalizationEnvironment.Follow(modal, l, Redraw);
        return modal;
    }

    /// <summary>
    /// Two-step delete control: the danger button first swaps in confirm and cancel, and only
    /// confirm starts the deletion.
    /// </summary>
    private sealed class RoomDangerZone : Grid
    {
        private readonly Localization _l;
        private readonly Room _room;
        private readonly WorkspaceStore _workspaces;
        private readonly Action _onDeleted;

        private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        private readonly WebButton _ask = new() { Variant = WebButtonVariant.Danger };
        private readonly WebButton _confirm = new() { Variant = WebButtonVariant.Danger };
        private readonly WebButton _cancel = new() { Variant = WebButtonVariant.Ghost };
        private readonly TextBlock _title;
        private readonly TextBlock _consequences;
        private readonly TextBlock _error;

        private bool _isConfirming;
        private string? _errorText;

        public RoomDangerZone(Localization l, Room room, WorkspaceStore workspaces, Action onDeleted)
        {
            _l = l;
            _room = room;
            _workspaces = workspaces;
            _onDeleted = onDeleted;
            _confirm.Localization = l;

            // Added first, so the grid draws this outline behind the content panel that shares its
            // cell.
            Children.Add(new ContinuousRectangle
            {
                Radius = 20,
                Stroke = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Danger.Opacity(0.4)),
                StrokeThickness = 1,
            });

            var content = new StackPanel { Padding = new Thickness(16) };
            _title = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText, 500);
            _title.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level2);
            _consequences = WebSurfaces.Text("", MacFace.Ui, 14, Web.InkMuted, italic: true);
            _consequences.Margin = new Thickness(0, 4, 0, 0);
            _error = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText, italic: true);
            _error.Margin = new Thickness(0, 12, 0, 0);
            LiveRegion.Set(_error, AutomationLiveSetting.Polite);

            content.Children.Add(_title);
            content.Children.Add(_consequences);
            content.Children.Add(_buttons);
            content.Children.Add(_error);
            Children.Add(content);

            _ask.Pressed += () => { _isConfirming = true; Refresh(); };
            _cancel.Pressed += () => { _isConfirming = false; Refresh(); };
            _confirm.Pressed += Delete;

            Redraw();
            Refresh();
        }

        public bool IsDeleting { get; private set; }
        public Action? Changed { get; set; }

        public void Redraw()
        {
            _title.Text = _l["workspace.deleteRoom.title"];
            _consequences.Text = _l["workspace.deleteRoom.consequences"];
            _ask.Title = _l["workspace.roomCard.deleteRoom"];
            _confirm.Title = _l["workspace.deleteRoom.confirm"];
            _cancel.Title = _l["common.cancel"];
        }

        /// <summary>
        /// Clears and refills the button row on every call. For example, after the first danger
        /// press, confirm and cancel replace it. During a delete, confirm shows loading and cancel
        /// is disabled.
        /// </summary>
        private void Refresh()
        {
            _buttons.Children.Clear();
            if (_isConfirming)
            {
                _buttons.Children.Add(_confirm);
                _buttons.Children.Add(_cancel);
            }
            else _buttons.Children.Add(_ask);

            _confirm.IsLoading = IsDeleting;
            _cancel.IsEnabled = !IsDeleting;

            _error.Text = _errorText ?? "";
            _error.Visibility = _errorText is null ? Visibility.Collapsed : Visibility.Visible;
            // Lets the owning modal recompute its busy flag from IsDeleting.
            Changed?.Invoke();
        }

        private async void Delete()
        {
            IsDeleting = true;
            Refresh();
            try
            {
                // A failure here goes to the catch block, which shows localized error text and
                // leaves the zone in its confirming state so the user can retry or cancel.
                await _workspaces.DeleteRoomAsync(_room);
                // IsDeleting is cleared and refreshed before _onDeleted runs, so the modal is no
                // longer busy when the close is requested.
                IsDeleting = false;
                Refresh();
                _onDeleted();
            }
            catch (Exception error)
            {
                _errorText = DeleteRoomFailure.Text(error, _l);
                IsDeleting = false;
                Refresh();
            }
        }
    }
}
