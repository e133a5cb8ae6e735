using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// The short, clear statement below a failed upload card: what was actually refused or what
/// failed, so the user is not left guessing about a size limit that does not apply. The texts
/// are the <c>chat.attachment.errors.*</c> keys.
/// </summary>
public static class UploadFailureText
{
    /// <summary>The short, actionable reason for this failure</summary>
    public static string Text(UploadFailure failure, Localization l) => failure switch
    {
        UploadFailure.TooLarge t
            => l.Format("chat.attachment.errors.tooLarge", FileSizeText.String(t.Limit, l.FormattingCulture)),
        UploadFailure.TypeRefused => l["chat.attachment.errors.typeRefused"],
        UploadFailure.StorageFull => l["chat.attachment.errors.storageFull"],
        UploadFailure.Offline => l["chat.attachment.errors.network"],
        UploadFailure.Folder => l["chat.attachment.folderRefused"],
        UploadFailure.GoogleExportTooLarge => l["chat.attachment.errors.googleExportTooLarge"],
        UploadFailure.GoogleReconnect => l["chat.attachment.errors.googleReconnect"],
        UploadFailure.ImageRefused => l["chat.attachment.errors.imageRefused"],
        _ => l["chat.attachment.errors.unknown"],
    };
}
