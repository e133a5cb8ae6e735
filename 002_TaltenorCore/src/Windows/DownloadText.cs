using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Texts of a downloaded attachment on a file card, from the <c>chat.attachment.*</c> keys.
/// </summary>
public static class DownloadText
{
    /// <summary>
    /// True while the download is busy: fetching the short-lived link or downloading and saving.
    /// </summary>
    public static bool IsBusy(FileDownloader.DownloadState state) =>
        state is FileDownloader.DownloadState.FetchingLink or FileDownloader.DownloadState.Downloading;

    /// <summary>
    /// True when the download has failed.
    /// </summary>
    public static bool IsError(FileDownloader.DownloadState state) => state is FileDownloader.DownloadState.Failed;

    /// <summary>
    /// The status line of a downloaded attachment: the step under way, the saved or failed
    /// result, and otherwise the file's size.
    /// </summary>
    public static string Text(FileDownloader.DownloadState state, ChatAttachment attachment, Localization l) => state switch
    {
        FileDownloader.DownloadState.FetchingLink or FileDownloader.DownloadState.Downloading => l["chat.attachment.downloading"],
        FileDownloader.DownloadState.Saved => l["chat.attachment.saved"],
        // An expired file is no longer available; any other failure is a failed download
        FileDownloader.DownloadState.Failed f => f.Failure == DownloadFailure.Expired ?
            l["chat.attachment.noLongerAvailable"] : l["chat.attachment.downloadFailed"],
        _ => FileSizeText.String(attachment.SizeBytes, l.FormattingCulture),
    };
}
