using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// JSONキーベースの属性スキーマ付きmy requestを扱う
/// </summary>
[JsonConverter(typeof(MyJoinRequestConverter))]
public sealed record class MyJoinRequest
{
    /// <summary>
    /// ワークスペース id を取得します
    /// </summary>
    public required string WorkspaceId { get; init; }

    /// <summary>
    /// workspace name を取得します
    /// </summary>
    public required string WorkspaceName { get; init; }

    /// <summary>
    /// plan を取得します
    /// </summary>
    public WorkspacePlan? Plan { get; init; }

    /// <summary>
    /// created at を取得します
    /// </summary>
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// 読み取り専用のワークスペース参照エイリアスを取得します
    /// </summary>
    public string Id => WorkspaceId;
}

/// <summary>
/// JSON形式の変換による保存とのやり取りを行う述語
/// </summary>
internal sealed class MyJoinRequestConverter : JsonConverter<MyJoinRequest>
{
    /// <summary>
    /// JSON形式の値から読み取ります
    /// </summary>
    /// <param name="reader">読み取り専用のUTF-8 JSON リーダー</param>
    /// <param name="typeToConvert">変換対象の型</param>
    /// <param name="options">直列化オプション</param>
    /// <returns>読み取った値</returns>
    public override MyJoinRequest Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var container = KeyedContainer.Read(ref reader, options);

        // A missing "createdAt" falls back to the current UTC time, so reading the same JSON twice
        // can give different values. After a write and read, that time is then kept as if it came
        // from the server.
        return new MyJoinRequest()
        {
            WorkspaceId = container.Decode<string>("workspaceId"),
            WorkspaceName = container.Decode<string>("workspaceName"),
            Plan = WireEnum.FromRawValue<WorkspacePlan>(container.TryDecodeIfPresent<string>("plan")),
            CreatedAt = container.TryDecodeValueIfPresent<DateTimeOffset>("createdAt")
                ?? DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// JSON形式の値を書き込みます
    /// </summary>
    /// <param name="writer">書き込み先の JSONライター</param>
    /// <param name="value">書き込む値</param>
    /// <param name="options">直列化オプション</param>
    public override void Write(
        Utf8JsonWriter writer,
        MyJoinRequest value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Id is not written, because it is derived from WorkspaceId.
        writer.WriteString("workspaceId", value.WorkspaceId);
        writer.WriteString("workspaceName", value.WorkspaceName);

        // A null Plan leaves out the "plan" key rather than writing null.
        if (value.Plan is { } wirePlan)
        {
            writer.WriteString("plan", WireEnum.RawValue(wirePlan));
        }

        writer.WritePropertyName("createdAt");
        // This goes through JsonSerializer with the caller's options, so the date format follows
        // those options.
        JsonSerializer.Serialize(writer, value.CreatedAt, options);
        writer.WriteEndObject();
    }
}
