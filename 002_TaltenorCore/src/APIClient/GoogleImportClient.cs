using System.Text.Json.Serialization;
using static Taltenor.Core.CallKitCore.ChatMessage;

namespace Taltenor.Core.APIClient;

/// <summary>
/// google pickerセッションを表現する構造体
/// </summary>
public sealed record class GooglePickerSession
{
    /// <summary>
    /// access token を取得します
    /// </summary>
    public required string AccessToken { get; init; }

    /// <summary>
    /// expires at を取得します
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// api key を取得します
    /// </summary>
    public required string ApiKey { get; init; }

    /// <summary>
    /// app id を取得します
    /// </summary>
    public required string AppId { get; init; }
}

/// <summary>
/// googlepickを表現する構造体
/// </summary>
public sealed record class GooglePick
{
    /// <summary>
    /// id を取得します
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// name を取得します
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// mime type を取得します
    /// </summary>
    public required string MimeType { get; init; }

    /// <summary>
    /// size bytes を取得します
    /// </summary>
    public long? SizeBytes { get; init; }
}

/// <summary>
/// google import eventを表現する構造体
/// </summary>
internal sealed record class GoogleImportEvent
{
    /// <summary>
    /// type を取得します
    /// </summary>
    public required string Type { get; init; }

    /// <summary>
    /// loaded を取得します
    /// </summary>
    public long? Loaded { get; init; }

    /// <summary>
    /// total を取得します
    /// </summary>
    public long? Total { get; init; }

    /// <summary>
    /// message を取得します
    /// </summary>
    public Wire? Message { get; init; }

    /// <summary>
    /// code を取得します
    /// </summary>
    public string? Code { get; init; }
}
