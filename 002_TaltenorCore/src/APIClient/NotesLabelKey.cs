// RoomNotesAI.cs — notes AI analysis and translation.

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
