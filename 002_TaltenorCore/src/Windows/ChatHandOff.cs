namespace Taltenor.Core.Windows;

/// <summary>
/// Desktop-only chat hand-off actions. Values hand work that needs native
/// surfaces to the host window.
/// </summary>
public abstract record ChatHandOff
{
    public sealed record WorkspaceFiles : ChatHandOff;

    public sealed record ScheduledMeeting : ChatHandOff;

    // Attach files from Google Drive through the hosted picker.
    public sealed record Google(APIClient.GoogleImportSource Source) : ChatHandOff;

    // Attach files from Figma through the hosted picker.
    public sealed record Figma : ChatHandOff;

    /// <summary>
    /// The private constructor closes the set, so only the nested records can derive from this
    /// type.
    /// </summary>
    private ChatHandOff() { }
}
