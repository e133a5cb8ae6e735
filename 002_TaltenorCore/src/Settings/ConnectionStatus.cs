namespace Taltenor.Core.Settings;

// What the Connections panel shows for the Slack workspace.
public sealed record SlackStatus
{
    /// <summary>
    /// This is required, so every status says whether it is connected. The other fields may stay
    /// null.
    /// </summary>
    public required bool Connected { get; init; }
    public string? TeamName { get; init; }
}

// What the Connections panel shows for the Notion integration.
public sealed record NotionStatus
{
    public required bool Connected { get; init; }
    public string? WorkspaceName { get; init; }
    public string? TargetPageTitle { get; init; }
    public string? LastError { get; init; }
}
