using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// commit galleryリクエストを表現する構造体
/// </summary>
/// <param name="FileIds">ファイル ids</param>
internal sealed record class CommitGalleryRequest(
    ValueList<string> FileIds
);

/// <summary>
/// commit screenshotリクエストを表現する構造体
/// </summary>
/// <param name="FileId">ファイル id</param>
/// <param name="Body">body</param>
internal sealed record class CommitScreenshotRequest(
    string FileId,
    string Body
);
