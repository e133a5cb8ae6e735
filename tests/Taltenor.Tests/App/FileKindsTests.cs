/*
 * Checks how a file name and MIME type map to a FileKind, and how the short label is made. The
 * MIME type's media family takes precedence, and the extension decides otherwise.
 */
using Taltenor.App.Windows;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.App;

public class FileKindsTests
{
    /// <summary>
    /// Extension matching ignores case (report.PDF). An empty or generic MIME type such as
    /// application/octet-stream or text/plain leaves the choice to the extension. backup.tar.gz is
    /// expected as Archive, and a name with no dot gives Other.
    /// </summary>
    [Theory]
    [InlineData("report.PDF", "application/octet-stream", FileKind.Pdf)]
    [InlineData("budget.xlsx", "", FileKind.Spreadsheet)]
    [InlineData("notes.md", "text/markdown", FileKind.Document)]
    [InlineData("main.cs", "text/plain", FileKind.Code)]
    [InlineData("backup.tar.gz", "", FileKind.Archive)]
    [InlineData("README", "", FileKind.Other)]
    public void The_extension_decides_when_the_mime_type_names_no_media_family(string name, string mime, FileKind kind) =>
        Assert.Equal(kind, FileKinds.Classify(name, mime));

    /// <summary>
    /// The MIME check tolerates a leading space and capitals (" Video/MP4"). It beats a
    /// contradicting extension, and application/pdf gives Pdf even for a name with no extension.
    /// </summary>
    [Fact]
    public void A_picture_video_or_sound_mime_type_wins_over_the_extension()
    {
        Assert.Equal(FileKind.Image, FileKinds.Classify("scan.pdf", "image/png"));
        Assert.Equal(FileKind.Video, FileKinds.Classify("clip.bin", " Video/MP4"));
        Assert.Equal(FileKind.Audio, FileKinds.Classify("memo.zip", "audio/mpeg"));
        Assert.Equal(FileKind.Pdf, FileKinds.Classify("file", "application/pdf"));
    }

    /// <summary>
    /// The label is the extension in capitals, cut to four letters (numbers gives NUMB). With no
    /// usable extension, including a leading-dot name or a trailing dot, it falls back to FILE.
    /// </summary>
    [Theory]
    [InlineData("deck.pptx", "PPTX")]
    [InlineData("photo.jpeg", "JPEG")]
    [InlineData("archive.numbers", "NUMB")]
    [InlineData("Makefile", "FILE")]
    [InlineData(".gitignore", "FILE")]
    [InlineData("trailing.", "FILE")]
    public void The_mark_shows_at_most_four_capitals_of_the_extension(string name, string label) =>
        Assert.Equal(label, FileKinds.Label(name));
}
