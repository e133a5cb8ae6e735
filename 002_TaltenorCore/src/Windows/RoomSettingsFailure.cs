/*
 * Picks a localized save-error message. API errors with status 400, 409 or 403 get their own
 * message. Every other error gets the generic text.
 */
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

public static class RoomSettingsFailure
{
    public static string SaveText(Exception error, Preferences.Localization l) => error is APIError api
        ? api.Status switch
        {
            400 => l["workspace.roomSettings.errorSlugInvalid"],
            409 => l["workspace.roomSettings.errorSlugTaken"],
            403 => l["workspace.roomSettings.errorForbidden"],
            _ => l["workspace.roomSettings.errorGeneric"],
        }
        : l["workspace.roomSettings.errorGeneric"];
}
