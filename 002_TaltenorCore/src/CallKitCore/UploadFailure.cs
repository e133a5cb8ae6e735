using System;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Why an upload did not complete. Produced at the send site, where the error still
/// carries the server's <c>code</c>, so the app layer never has to re-classify a
/// rendered string.
/// </summary>
public abstract record UploadFailure
{
    /// <summary>
    /// Private, so only the records nested below can use this constructor, keeping the cases
    /// declared in one place next to IsRetryable and From. A new case needs both updated:
    /// IsRetryable lists the retryable cases by name, so a case left out of it is treated as not
    /// retryable, and From only produces a case it has an arm for.
    /// </summary>
    private UploadFailure() { }

    /// <summary>True for the failures the user can act on by resending.</summary>
    public bool IsRetryable => this is StorageFull or Offline or NotAllowed or Unknown;

    /// <summary>
    /// Maps a thrown error to the failure it represents. <c>localLimit</c> is the app's
    /// size ceiling, used only for the one case where the server names no number.
    /// </summary>
    public static UploadFailure From(Exception error, long localLimit = 25 * 1_048_576L) =>
        error switch
        {
            FileRefusalException { Refusal: FileRefusal.TooLarge large } => new TooLarge(large.Limit),
            FileRefusalException { Refusal: FileRefusal.IsDirectory } => new Folder(),
            FileRefusalException { Refusal: FileRefusal.Unreadable } => new FileGone(),
            FileRefusalException => new ImageRefused(),

            UploadStalledException => new Offline(error.Message),

            APIError api => api.Code switch
            {
                "file_too_large" => new TooLarge(api.Quota?.LimitBytes ?? localLimit),
                "file_type_refused" => new TypeRefused(),
                "storage_full" => new StorageFull(api.Quota?.UsedBytes, api.Quota?.LimitBytes),
                "google_export_too_large" => new GoogleExportTooLarge(),
                "google_reconnect" => new GoogleReconnect(),
                "image_refused" => new ImageRefused(),
                _ when api.Status == 0 => new Offline(api.Message),
                _ when api.Status is 401 or 403 => new NotAllowed(),
                _ => new Unknown(api.Message),
            },

            // Threw but is neither a file refusal, a stall nor an APIError. Kept distinct
            // from APIError 0, which is a request that provably didn't reach the server.
            _ => new Unknown(error.GetType().Name + ": " + error.Message),
        };

    // The records below are the upload-failure taxonomy as declared data: 11 cases, the
    // 4 payload-bearing ones and the rest payload-free markers. No logic belongs under them.

    /// <summary>The file exceeds the size limit, given in bytes.</summary>
    public sealed record TooLarge(long Limit) : UploadFailure;

    /// <summary>The server refused the file's type.</summary>
    public sealed record TypeRefused : UploadFailure;

    /// <summary>The account quota is exhausted.</summary>
    public sealed record StorageFull(long? Used, long? Limit) : UploadFailure;

    /// <summary>Network gone before the send could land.</summary>
    public sealed record Offline(string Message) : UploadFailure;

    /// <summary>Session rejected. Payload-free on purpose.</summary>
    public sealed record NotAllowed : UploadFailure;

    /// <summary>The picker returned a directory.</summary>
    public sealed record Folder : UploadFailure;

    /// <summary>The file was gone before its bytes could be read.</summary>
    public sealed record FileGone : UploadFailure;

    /// <summary>The Google export was too large to send.</summary>
    public sealed record GoogleExportTooLarge : UploadFailure;

    /// <summary>Google needs re-authorising for the right account.</summary>
    public sealed record GoogleReconnect : UploadFailure;

    /// <summary>An image the server refused, or a file refused for any other reason.</summary>
    public sealed record ImageRefused : UploadFailure;

    /// <summary>Anything else, including a request the server may have received.</summary>
    public sealed record Unknown(string Message) : UploadFailure;
}
