// FeedbackLimits.swift — input limits for the In-Room Report App dialog.
// The description edge and the attachment edge are server
// rejections the sheet reports inline: 422 descriptionTooLong for a
// description over FeedbackDescriptionMax, 422 attachmentTooLarge plus the
// canonical reportAttachmentLimit message for an attachment over
// FileUploadLimits.ReportAttachmentBytes.

namespace Taltenor.Core.APIClient;

public static class FeedbackLimits
{
    /// <summary>Matches the server limit: descriptions over 5 000 characters
    /// are rejected.</summary>
    public const int FeedbackDescriptionMax = 5000;

    /// <summary>The server's detail code for the once-per-room report limit
    /// (409). The app recognises it and shows a friendly message.</summary>
    public const string FeedbackReportLimitCode = "reportLimit";
}
