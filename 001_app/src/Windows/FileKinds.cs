using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>Which kind a shared file is, the short label its mark shows, and the kind's tint.</summary>
internal static class FileKinds
{
    /// <summary>
    /// Keys carry no dot. The comparer makes "PDF" and "pdf" the same.
    /// </summary>
    private static readonly Dictionary<string, FileKind> s_extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pdf"] = FileKind.Pdf,
        ["zip"] = FileKind.Archive, ["rar"] = FileKind.Archive, ["7z"] = FileKind.Archive, ["tar"] = FileKind.Archive,
        ["gz"] = FileKind.Archive, ["tgz"] = FileKind.Archive, ["bz2"] = FileKind.Archive, ["xz"] = FileKind.Archive,
        ["xls"] = FileKind.Spreadsheet, ["xlsx"] = FileKind.Spreadsheet, ["csv"] = FileKind.Spreadsheet,
        ["tsv"] = FileKind.Spreadsheet, ["numbers"] = FileKind.Spreadsheet, ["ods"] = FileKind.Spreadsheet,
        ["doc"] = FileKind.Document, ["docx"] = FileKind.Document, ["txt"] = FileKind.Document, ["rtf"] = FileKind.Document,
        ["md"] = FileKind.Document, ["pages"] = FileKind.Document, ["odt"] = FileKind.Document, ["ppt"] = FileKind.Document,
        ["pptx"] = FileKind.Document, ["key"] = FileKind.Document,
        ["cs"] = FileKind.Code, ["js"] = FileKind.Code, ["ts"] = FileKind.Code, ["tsx"] = FileKind.Code, ["jsx"] = FileKind.Code,
        ["py"] = FileKind.Code, ["swift"] = FileKind.Code, ["kt"] = FileKind.Code, ["java"] = FileKind.Code, ["go"] = FileKind.Code,
        ["rs"] = FileKind.Code, ["c"] = FileKind.Code, ["cpp"] = FileKind.Code, ["h"] = FileKind.Code, ["rb"] = FileKind.Code,
        ["json"] = FileKind.Code, ["xml"] = FileKind.Code, ["html"] = FileKind.Code, ["css"] = FileKind.Code, ["sh"] = FileKind.Code,
        ["sql"] = FileKind.Code, ["yml"] = FileKind.Code, ["yaml"] = FileKind.Code,
    };

    /// <summary>The kind: the MIME type's family for pictures, video and audio, else the extension's.</summary>
    public static FileKind Classify(string name, string? mimeType)
    {
        // A null or blank type becomes empty, so only the extension decides.
        var mime = mimeType?.Trim().ToLowerInvariant() ?? "";
        if (mime.StartsWith("image/", StringComparison.Ordinal)) return FileKind.Image;
        if (mime.StartsWith("video/", StringComparison.Ordinal)) return FileKind.Video;
        if (mime.StartsWith("audio/", StringComparison.Ordinal)) return FileKind.Audio;
        // A PDF type wins over the name, so a PDF with no extension, or some other extension, is
        // still a PDF.
        if (mime == "application/pdf") return FileKind.Pdf;
        return s_extensions.TryGetValue(Extension(name), out var kind) ? kind : FileKind.Other;
    }

    /// <summary>The mark's label: the extension in capitals, at most four letters; "FILE" without one.</summary>
    public static string Label(string name)
    {
        var extension = Extension(name);
        if (extension.Length == 0) return "FILE";
        extension = extension.ToUpperInvariant();
        // For example, "notes.markdown" gives "MARK", and "a.jpeg" gives "JPEG".
        return extension.Length > 4 ? extension[..4] : extension;
    }

    /// <summary>The kind's tint.</summary>
    public static TaltenorColor Tint(FileKind kind) => kind switch
    {
        FileKind.Pdf => Web.DangerText,
        FileKind.Spreadsheet => Web.WarningText,
        FileKind.Image or FileKind.Document => Web.Accent300,
        FileKind.Code => Web.Accent200,
        _ => Web.InkSubtle,
    };

    private static string Extension(string name)
    {
        // A dot at index 0 (".gitignore"), no dot, or a trailing dot ("a.") gives no extension.
        // For "a.tar.gz" only "gz" is taken.
        var dot = name.LastIndexOf('.');
        return dot <= 0 || dot == name.Length - 1 ? "" : name[(dot + 1)..];
    }
}
