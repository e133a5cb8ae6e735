/*
 * Classifies failed room joins from deep links into a fixed set of cases and turns each case into
 * user-facing text. From maps an API error's status code to a case, and Text turns that case into
 * a localized message. LinkNotice attaches a failure to the action key it is meant for.
 */
namespace Taltenor.Core.DeepLink;

using System.Globalization;
using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

/// <summary>
/// A classified join failure. Modeled as a closed set of nested record subclasses; the private
/// constructor keeps the hierarchy closed.
/// </summary>
public abstract record DeepLinkFailure
{
    private DeepLinkFailure()
    {
    }

    public sealed record SignInRequired : DeepLinkFailure;

    public sealed record NoAccess : DeepLinkFailure;

    public sealed record NotFound : DeepLinkFailure;

    public sealed record InstantNotFound : DeepLinkFailure;

    public sealed record NotARoomLink : DeepLinkFailure;

    public sealed record AlreadyInCall : DeepLinkFailure;

    public sealed record CouldNotOpen : DeepLinkFailure;

    /// <summary>
    /// Holds an unclassified status code so the generic message can still show the number.
    /// </summary>
    public sealed record Status(int Code) : DeepLinkFailure;

    public sealed record Message(string Value) : DeepLinkFailure;

    public string Text(Localization localization)
    {
        // Status codes are formatted with the invariant culture, so the number does not follow the
        // user's locale. Message text is returned as given, without localization.
        return this switch
        {
            SignInRequired => localization["workspace.joinByLink.errorSignIn"],
            NoAccess => localization["workspace.joinByLink.errorNoAccess"],
            NotFound => localization["workspace.joinByLink.errorNotFound"],
            InstantNotFound => localization["workspace.joinByLink.errorNotFoundInstant"],
            NotARoomLink => localization["workspace.joinByLink.errorNotLink"],
            AlreadyInCall => localization["workspace.joinByLink.errorAlreadyInCall"],
            CouldNotOpen => localization["workspace.joinByLink.errorOpenFailed"],
            Status(var code) => localization.Format(
                "workspace.joinByLink.errorGeneric",
                code.ToString(CultureInfo.InvariantCulture)),
            Message(var value) => value,
            _ => throw new InvalidOperationException()
        };
    }

    public static DeepLinkFailure From(APIError apiError, bool isInstantRoom)
    {
        // For example, 404 with isInstantRoom true gives InstantNotFound, 500 gives Status(500),
        // and status 0 passes the error's own message through as Message.
        return apiError.Status switch
        {
            401 => new SignInRequired(),
            403 => new NoAccess(),
            404 => isInstantRoom ? new InstantNotFound() : new NotFound(),
            0 => new Message(apiError.Message),
            _ => new Status(apiError.Status)
        };
    }
}

/// <summary>A failure paired with the action (client stream) it should be routed to.</summary>
public sealed record LinkNotice(DeepLinkFailure Failure, string ActionKey);
