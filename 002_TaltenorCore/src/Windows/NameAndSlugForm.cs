using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// The form state the room and workspace dialogs share: a name that types its own slug until the
/// slug is typed by hand, and trimmed validity for each dialog's create button.
/// </summary>
public sealed class NameAndSlugForm
{
    /// <summary>Whether the reader has typed the slug themselves - from then on the name leaves
    /// the slug alone.</summary>
    public bool IsSlugEdited { get; private set; }

    /// <summary>The name as typed.</summary>
    public string Name { get; private set; } = "";

    /// <summary>The slug as typed (or as derived from the name).</summary>
    public string Slug { get; private set; } = "";

    /// <summary>The message under the form, or <c>null</c> while it is fine.</summary>
    public string? ErrorText { get; set; }

    /// <summary>Whether the create button is held down waiting for the answer.</summary>
    public bool IsCreating { get; set; }

    /// <summary>A keystroke in the name - the slug follows it until the slug is edited by hand.</summary>
    public void NameTyped(string name)
    {
        Name = name;
        // Once the slug is edited by hand, the name never overwrites it again. Nothing in this
        // class clears that flag.
        if (!IsSlugEdited)
        {
            Slug = Taltenor.Core.APIClient.Slug.From(name);
        }

        // Only a name keystroke clears the error. A slug keystroke leaves any shown error in
        // place.
        ErrorText = null;
    }

    /// <summary>A keystroke in the slug - from now on it is its own.</summary>
    public void SlugTyped(string slug)
    {
        Slug = slug;
        // The flag is set even when the typed slug is empty, so clearing the slug field does not
        // bring back the derived slug.
        IsSlugEdited = true;
    }

    /// <summary>The name trimmed of whitespace.</summary>
    public string TrimmedName => SwiftText.TrimmingWhitespaces(Name);

    /// <summary>The slug trimmed of whitespace.</summary>
    public string TrimmedSlug => SwiftText.TrimmingWhitespaces(Slug);

    /// <summary>Whether a room can be created - both name and slug are real.</summary>
    public bool CanCreateRoom => TrimmedName.Length > 0 && TrimmedSlug.Length > 0;

    /// <summary>Whether a workspace can be created - the name is real (a blank slug lets the
    /// server derive the path).</summary>
    public bool CanCreateWorkspace => TrimmedName.Length > 0;

    /// <summary>Whether Return may submit the room form - the button is enabled, and nothing is
    /// already in flight.</summary>
    public bool ShouldSubmitRoom => TrimmedName.Length > 0 && TrimmedSlug.Length > 0 && !IsCreating;

    /// <summary>Whether Return may submit the workspace form - the button is enabled, and nothing
    /// is already in flight.</summary>
    public bool ShouldSubmitWorkspace => TrimmedName.Length > 0 && !IsCreating;
}

/// <summary>
/// The creation wording: what a refused room or workspace creation says under the form. A 400 and
/// a 409 each get their own copy under the prefix's namespace, a failure without a response shows
/// the error's own message, and any other failure the prefix's generic text with its status code
/// (0 when the error is not an API error).
/// </summary>
public static class CreateFailure
{
    /// <summary>The text under the room form for a failed creation.</summary>
    public static string RoomText(Exception error, Localization l) => Text(error, l, "workspace.createRoom");

    /// <summary>The text under the workspace form for a failed creation.</summary>
    public static string WorkspaceText(Exception error, Localization l) => Text(error, l, "workspace.createWorkspace");

    private static string Text(Exception error, Localization l, string prefix)
    {
        if (error is not APIError api)
        {
            // A failure that is not an API error shows the generic text with status 0. The status
            // is formatted invariantly, so its digits do not follow the locale.
            return l.Format(prefix + ".errorGeneric", 0.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        // The 400 and 409 texts carry no status code. Status 0 means no response arrived, so the
        // error's own message is shown as it is, not taken from the catalog.
        return api.Status switch
        {
            400 => l[prefix + ".errorSlugInvalid"],
            409 => l[prefix + ".errorSlugTaken"],
            0 => api.Message, // no response at all
            var status => l.Format(prefix + ".errorGeneric", status.ToString(System.Globalization.CultureInfo.InvariantCulture))
        };
    }

    /// <summary>
    /// The request the Create button makes, its answer collapsed into the form's message: <c>null</c>
    /// on success, or the text to show.
    /// </summary>
    public static async Task<string?> CreateRoomAsync(WorkspaceStore workspaces, string name, string slug, Localization l)
    {
        try
        {
            // Any exception, cancellation included, becomes form text, so this method returns
            // normally on every failure.
            await workspaces.CreateRoomAsync(name, slug);
            return null;
        }
        catch (Exception error)
        {
            return RoomText(error, l);
        }
    }

    /// <summary>The workspace counterpart of <see cref="CreateRoomAsync"/>: a blank slug is sent as
    /// absent, so the server derives the path from the name.</summary>
    public static async Task<string?> CreateWorkspaceAsync(WorkspaceStore workspaces, string name, string slug, Localization l)
    {
        try
        {
            // Only an exactly empty slug is sent as absent. A slug made only of whitespace is sent
            // as given.
            await workspaces.CreateWorkspaceAsync(name, slug.Length == 0 ? null : slug);
            return null;
        }
        catch (Exception error)
        {
            return WorkspaceText(error, l);
        }
    }
}
