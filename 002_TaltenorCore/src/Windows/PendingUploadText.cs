using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Texts of one uploading attachment in the message composer (<c>PendingUploadView</c>): the
/// subtitle while it runs and the label of the cancel button. A direct upload shows how many
/// bytes have been sent; a Google import shows that it is importing instead.
/// </summary>
public static class PendingUploadText
{
    /// <summary>The subtitle: the importing note, or the bytes sent of the file's size</summary>
    public static string Meta(FileUploadCoordinator.PendingUpload upload, long sent, Localization l)
    {
        // An import shows the source name instead of a byte count.
        var import = upload.GoogleImport;
        if (import is not null)
            return l.Format("chat.attachment.importing", SourceName(import.Source, l));
        // The sent value comes from Sent below. It is the Uploading count, the full size once
        // staged or settled, and 0 in any other state, so a file not yet uploading reads as 0 of
        // its size.
        return l.Format("chat.attachment.progress",
            FileSizeText.String(sent, l.FormattingCulture),
            FileSizeText.String(upload.File.SizeBytes, l.FormattingCulture));
    }

    /// <summary>Label of the progress bar, which says whether the file is imported from Google</summary>
    public static string BarLabel(FileUploadCoordinator.PendingUpload upload, Localization l)
        => upload.GoogleImport is not null
            ? l.Format("chat.attachment.importingAria", upload.File.Name)
            : l.Format("chat.attachment.uploading", upload.File.Name);

    /// <summary>Label of the cancel button, for an import or an upload</summary>
    public static string Cancel(FileUploadCoordinator.PendingUpload upload, Localization l)
        => upload.GoogleImport is not null ? l["chat.attachment.cancelImport"] : l["chat.attachment.cancel"];

    /// <summary>Name of the Google source, the same text as its entry in the attach menu</summary>
    public static string SourceName(GoogleImportSource source, Localization l)
        => source == GoogleImportSource.Docs ? l["chat.attachment.menu.googleDocs"] : l["chat.attachment.menu.googleDrive"];

    /// <summary>How many bytes of the file have left this device: all of them once staged or settled</summary>
    public static long Sent(FileUploadCoordinator.PendingUpload.UploadState state, long total)
        => state switch { FileUploadCoordinator.PendingUpload.UploadState.Uploading u => u.Sent,
            FileUploadCoordinator.PendingUpload.UploadState.Staged or
            FileUploadCoordinator.PendingUpload.UploadState.Settled => total, _ => 0 };
}
