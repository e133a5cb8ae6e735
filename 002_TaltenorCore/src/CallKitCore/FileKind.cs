namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The kind of a shared meeting file.
/// </summary>
public enum FileKind
{
    Pdf,
    Image,
    Video,
    Audio,
    Archive,
    Document,
    Spreadsheet,
    Code,
    Other,
}
