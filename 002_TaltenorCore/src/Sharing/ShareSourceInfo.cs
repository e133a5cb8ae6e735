namespace Taltenor.Core.Sharing;

/// <summary>
/// The metadata carried in a share name.
/// </summary>
/// <remarks>
/// <see cref="Label" /> wins over <see cref="Surface" />; both null reads
/// like a name without metadata. Serialized keys are <c>s</c> then <c>l</c>.
/// </remarks>
public sealed record ShareSourceInfo(
    ShareSurface? Surface = null,
    string? Label = null);
