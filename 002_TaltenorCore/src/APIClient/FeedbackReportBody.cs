/*
 * Builds a multipart form for a feedback report: workspace and description always, locale only
 * when set, and the whole prepared file, read from disk into memory, only when one is given.
 */
using System;

namespace Taltenor.Core.APIClient;

public sealed record FeedbackReportBody
(
    String WorkspaceId,
    String Description,
    String Locale
)
{
    public MultipartFormData Form(CallKitCore.PreparedFile file)
    {
        MultipartFormData form = new MultipartFormData(null);
        form.AddField("workspaceId", WorkspaceId);
        form.AddField("description", Description);

        if (Locale != null)
        {
            form.AddField("locale", Locale);
        }
        if ((object)file != null)
        {
            byte[] data = System.IO.File.ReadAllBytes(file.Path);
            form.AddFile("file", file.Name, file.MimeType, data);
        }
        return form;
    }
}
