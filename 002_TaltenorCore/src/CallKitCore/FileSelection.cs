namespace Taltenor.Core.CallKitCore;


public sealed record PreparedFile
{
    /// <summary>The path as the platform's dialog reported it.</summary>
    public required string Path { get; init; }
    public required string Name { get; init; }
    public required string MimeType { get; init; }
    /// <summary>The byte count the upload is prepared with.</summary>
    public required long SizeBytes { get; init; }
    /// <summary>True when the file may be offered as a photo rather than a file.</summary>
    public bool AsImage { get; init; }
}

public abstract record FileRefusal
{
    private FileRefusal() { }

    /// <summary>A directory cannot be attached.</summary>
    public sealed record IsDirectory : FileRefusal;
    /// <summary>The file could not be read.</summary>
    public sealed record Unreadable : FileRefusal;
    /// <summary>The chosen file is not a readable image.</summary>
    public sealed record NotAnImage : FileRefusal;
    /// <summary>The file exceeds the given byte limit.</summary>
    public sealed record TooLarge(long Limit) : FileRefusal;
}

public sealed class FileRefusalException(FileRefusal refusal) : Exception(refusal.GetType().Name) { public FileRefusal Refusal { get; } = refusal; }
