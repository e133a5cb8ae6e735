/*
 * Builds the parts of a feedback report form: text cleanup, the request body, attachment checks
 * and the messages for refusals and failed sends. Check and Read both yield an AttachmentRefusal
 * that AttachmentError turns into text. Start and Failure are closed sets, since their private
 * constructors admit only the nested records.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

public static class ReportForm
{
    public enum AttachmentRefusal
    {
        Size,
        Type
    }

    /// <summary>
    /// A null refusal gives null, so Check's result can be passed straight in.
    /// </summary>
    public static string AttachmentError(AttachmentRefusal? refusal, Localization l) => refusal switch
    {
        AttachmentRefusal.Size => l.Format("feedback.report.errorAttachmentSize", ReportFileSize.String(4194304L, l.FormattingCulture)),
        AttachmentRefusal.Type => l["feedback.report.errorAttachmentType"],
        _ => null
    };

    public static string AttachmentHint(Localization l) =>
        l.Format("feedback.report.attachmentHint", ReportFileSize.String(4194304L, l.FormattingCulture));

    /// <summary>
    /// A blank or whitespace-only description gives null; "  hi " gives "hi".
    /// </summary>
    public static string TrimmedDescription(string description)
    {
        string trimmed = description.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    /// <summary>
    /// Keeps at most the first 5000 characters; a 5200-character text loses its last 200.
    /// </summary>
    public static string Clamp(string description) =>
        description.Length <= 5000 ? description : description[..5000];

    /// <summary>
    /// The language is sent only when the culture's two-letter code maps to a known AppLanguage;
    /// otherwise it is null.
    /// </summary>
    public static FeedbackReportBody Body(string workspaceId, string trimmedDescription, Localization l) => new(
        workspaceId, trimmedDescription,
        AppLanguageExtensions.FromRawValue(l.FormattingCulture.TwoLetterISOLanguageName) is { } lang ? lang.RawValue() : null);

    /// An over-cap file is refused for its size whatever its type; any other refusal is about the type.
    public static (PreparedFile Prepared, AttachmentRefusal? Refusal) Check(string path)
    {
        try
        {
            var prepared = FilePrecheck.Prepare(path);
            // Uses the same 4194304-byte cap the messages show; a 5000000-byte file gives (null,
            // Size).
            return prepared.SizeBytes <= 4194304L ? (prepared, null) : (null, AttachmentRefusal.Size);
        }
        catch (FileRefusalException error) when (error.Refusal is FileRefusal.TooLarge) { return (null, AttachmentRefusal.Size); }
        catch (FileRefusalException) { return (null, AttachmentRefusal.Type); }
    }

    /// The server's codes for the attachment and the limit get their own result; anything
    /// unrecognized gets the generic message.
    public static Failure Read(Exception error, Localization l) => (error as APIError)?.Code switch
    {
        "file_too_large" => new Failure.FileRefused(AttachmentRefusal.Size),
        "file_type_refused" => new Failure.FileRefused(AttachmentRefusal.Type),
        "reportLimit" => new Failure.FormError(l["feedback.report.errorLimit"]),
        _ => new Failure.FormError(l["feedback.report.errorGeneric"])
    };

    /// <summary>
    /// Attached and Refused keep the description next to the file outcome.
    /// </summary>
    public abstract record Start
    {
        private Start() { }

        public sealed record Empty : Start;
        public sealed record DescriptionMissing(string Error) : Start;
        public sealed record Attached(string Description, PreparedFile File) : Start;
        public sealed record Refused(string Description, AttachmentRefusal Refusal) : Start;
        public sealed record Sent : Start;
    }

    /// <summary>
    /// FileRefused reuses the attachment refusal kinds, while FormError holds an already localized
    /// message.
    /// </summary>
    public abstract record Failure
    {
        private Failure() { }

        public sealed record FileRefused(AttachmentRefusal Refusal) : Failure;
        public sealed record FormError(string Message) : Failure;
    }
}
