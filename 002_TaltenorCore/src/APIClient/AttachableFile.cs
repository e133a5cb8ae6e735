using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// 添付用のファイルを表現するモデル
/// </summary>
public sealed record class AttachableFile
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
    public required long SizeBytes { get; init; }

    /// <summary>
    /// created at を取得します
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// source を取得します
    /// </summary>
    public string? Source { get; init; }
}
