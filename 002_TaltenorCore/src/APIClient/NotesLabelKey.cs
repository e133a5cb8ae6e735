// RoomNotesAI.cs — notes AI analysis and translation (Taltenor-IOS-025 §5).

namespace Taltenor.Core.APIClient;

/// <summary>The predefined label set — mirrors
/// NotesLabels.NotesLabelKey.</summary>
public enum NotesLabelKey
{
    Questions,
    Problems,
    Ideas,
    CurrentApproach,
    Decisions,
    Results,
    OpenIssues,
    References,
    MinorTopics,
    Todos,
}
