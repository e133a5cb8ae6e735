namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>Preset audio encodings.</summary>
/// <param name="MaxBitrate">Target bitrate in bits per second.</param>
public sealed record AudioEncoding(int MaxBitrate)
{
    public static readonly AudioEncoding PresetMusicHighQuality = new(96_000);
}

/// <summary>Options that affect how a data message publishes at the SFU.</summary>
public sealed record DataPublishOptions(
    IReadOnlyList<string>? DestinationIdentities = null,
    string? Topic = null,
    bool Reliable = false)
{
    public IReadOnlyList<string> Destinations => DestinationIdentities ?? [];

    /// <summary>
    /// Compares destinations by content, in order and ordinally, because a record would otherwise
    /// compare the list by reference; a null list equals an empty one.
    /// </summary>
    public bool Equals(DataPublishOptions? other) =>
        other is not null
        && Topic == other.Topic
        && Reliable == other.Reliable
        && Destinations.SequenceEqual(other.Destinations, StringComparer.Ordinal);

    /// <summary>
    /// Hashes only the destination count, which equal sequences always share.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Topic, Reliable, Destinations.Count);
}
