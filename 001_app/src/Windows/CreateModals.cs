/*
 * Builds modal prompts from localized strings. One shared builder wires a name field and a slug
 * field to a NameAndSlugForm and re-renders the slug, error and button state after each keystroke.
 * It submits through the caller's onCreate callback: a null result closes the modal, and a
 * non-null result is shown as the slug field's error while the modal stays open. Each modal
 * re-applies its strings through LocalizationEnvironment.Follow when the language changes.
 */
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

#pragma warning disable IL2026, IL3050 // see Unreferenced.cs

namespace Taltenor.App.Windows;

/// <summary>
/// The modals that name something new: a workspace or a room. One factory does both: a name, a slug, two buttons and one
/// submit rule.
/// </summary>
internal static class CreateModals
{
    /// <summary>Create a room in the current workspace.</summary>
    public static WebModal CreateRoom(Localization l, Func<string, string, Task<string?>> onCreate, Action close)
        => NameAndSlug(l, "workspace.createRoom", "namePlaceholder", isRoom: true, onCreate, close);

    /// <summary>Create a workspace.</summary>
    public static WebModal CreateWorkspace(Localization l, Func<string, string, Task<string?>> onCreate, Action close)
        => NameAndSlug(l, "workspace.createWorkspace", "namePlaceholder", isRoom: false, onCreate, close);

    /// <summary>Create the first workspace: the dismiss button reads as "later" and the footer is split into halves.</summary>
    public static WebModal CreateFirstWorkspace(Localization l, Func<string, string, Task<string?>> onCreate, Action close)
        => NameAndSlug(l, "workspace.createWorkspace", "namePlaceholder", isRoom: false, onCreate, close, later: true);

    /// <summary>
    /// The prefix picks every string key, so "workspace.createRoom" reads
    /// "workspace.createRoom.title", "workspace.createRoom.slugLabel" and so on. isRoom chooses
    /// whether the form's room or workspace rules enable the create button and allow a submit.
    /// </summary>
    private static WebModal NameAndSlug(Localization l, string prefix, string namePlaceholderKey, bool isRoom,
        Func<string, string, Task<string?>> onCreate, Action close, bool later = false)
    {
        var modal = new WebModal(title: l[prefix + ".title"], description: l[prefix + ".description"], WebModalSize.Md, localization: l);
        // The cancel button and a successful submit both go through RequestClose, so the caller's
        // close action is reached through this one event.
        modal.CloseRequested += close;

        var fields = new StackPanel { Spacing = 16 };
        var name = new WebInput();
        name.FocusOnAppear();
        var slug = new WebInput();
        fields.Children.Add(name);
        fields.Children.Add(slug);
        modal.Body.Children.Add(fields);

        var cancel = new WebButton { Variant = WebButtonVariant.Ghost };
        cancel.Pressed += modal.RequestClose;
        var create = new WebButton { Localization = l };
        if (later)
        {
            modal.SetFooterHalves(cancel, create);
        }
        else
        {
            modal.SetFooter(cancel, create);
        }
        modal.DefaultButton = create;

        void Localize()
        {
            modal.UpdateHeader(l[prefix + ".title"], l[prefix + ".description"]);
            name.Label = l[prefix + ".nameLabel"];
            name.Placeholder = l[prefix + "." + namePlaceholderKey];
            slug.Label = l[prefix + ".slugLabel"];
            slug.HelperText = l[prefix + ".slugHelp"];
            // Only the first-workspace modal passes later, which swaps the cancel label for the
            // "later" wording.
            cancel.Title = later ? NoWorkspaceWords.Later(l) : l["common.cancel"];
            create.Title = l[prefix + ".submit"];
        }

        var form = new NameAndSlugForm();

        // slug.Text is written back from form.Slug on every render, so the field shows whatever
        // the form holds after NameTyped or SlugTyped.
        void Render()
        {
            slug.Text = form.Slug;
            slug.ErrorText = form.ErrorText;
            create.IsEnabled = isRoom ? form.CanCreateRoom : form.CanCreateWorkspace;
            create.IsLoading = form.IsCreating;
            modal.IsBusy = form.IsCreating;
        }

        // Enter in either field and the create button all land here, and the form's Should rule
        // decides whether anything happens.
        async void Submit()
        {
            if (!(isRoom ? form.ShouldSubmitRoom : form.ShouldSubmitWorkspace))
            {
                return;
            }
            // The busy state is set and rendered before the await, so the button shows loading and
            // the modal is busy while onCreate runs.
            form.IsCreating = true;
            Render();
            var error = await onCreate(form.TrimmedName, form.TrimmedSlug);
            form.IsCreating = false;
            if (error is not null)
            {
                // The returned text replaces the form's error and appears under the slug field.
                // The modal stays open so the user can edit and retry.
                form.ErrorText = error;
                Render();
                return;
            }
            // Render runs first so the loading state is cleared before the close is requested.
            Render();
            modal.RequestClose();
        }

        name.TextChanged += (text) => { form.NameTyped(text); Render(); };
        slug.TextChanged += (text) => { form.SlugTyped(text); Render(); };
        name.Submitted += Submit;
        slug.Submitted += Submit;
        create.Pressed += Submit;

        Localize();
        Render();
        LocalizationEnvironment.Follow(modal, l, Localize);
        return modal;
    }

    /// <summary>
    /// The prompt that asks before leaving the current call to switch somewhere else.
    /// </summary>
    public static WebModal ConfirmLeaveCall(Localization l, Action onCancel, Action onConfirm)
    {
        var modal = new WebModal(title: l["workspace.sidebar.switchTitle"], description: l["workspace.sidebar.switchDescription"], WebModalSize.Sm, localization: l);
        // Dismissing the prompt counts as cancelling. Neither button closes the modal itself; that
        // is left to the two callbacks.
        modal.CloseRequested += onCancel;

        var cancel = new WebButton { Variant = WebButtonVariant.Secondary };
        cancel.Pressed += onCancel;
        var confirm = new WebButton { Variant = WebButtonVariant.Danger };
        confirm.Pressed += onConfirm;
        modal.SetFooter(cancel, confirm);

        modal.Body.Height = 10;

        void Localize()
        {
            modal.UpdateHeader(l["workspace.sidebar.switchTitle"], l["workspace.sidebar.switchDescription"]);
            cancel.Title = l["common.cancel"];
            confirm.Title = l["workspace.sidebar.switchConfirm"];
        }

        Localize();
        LocalizationEnvironment.Follow(modal, l, Localize);
        return modal;
    }
}
