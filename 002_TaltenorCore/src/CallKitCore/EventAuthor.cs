namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The user an event is attributed to in the event log.
/// </summary>
public sealed record EventAuthor(
    string Id,
    string Name);
