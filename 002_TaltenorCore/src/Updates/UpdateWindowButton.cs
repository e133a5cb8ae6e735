namespace Taltenor.Core.Updates;

/// <summary>A button on the update window: what it does, how it is labelled, and whether it is the default.</summary>
public sealed record UpdateWindowButton(UpdateAction Action, string Title, bool IsDefault);

/// <summary>One block of a release's notes: its text, and whether it is a list item.</summary>
public sealed record ReleaseNotesBlock(string Text, bool IsListItem);
