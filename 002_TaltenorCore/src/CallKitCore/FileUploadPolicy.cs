namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The authoritative upload size limits: 25 megabytes
/// is 26 214 400 bytes and 4 megabytes is 4 194 304 bytes.
/// </summary>
public static class FileUploadLimits
{
    /// <summary>The maximum allowed file size, 26 214 400 bytes.</summary>
    public const long MaximumBytes = 26214400L;

    /// <summary>The maximum report attachment size, 4 194 304 bytes.</summary>
    public const long ReportAttachmentBytes = 4194304L;
}
