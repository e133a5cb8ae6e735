/*
 * Tests the file side of chat. They check free names that Windows accepts in the downloads folder,
 * refusal of files before upload, recognition of pictures by their bytes and their shown size, and
 * deletion of app-made temporary pictures only. They also check the states a FileDownloader moves
 * through. Each test gets its own temporary folder, made with the instance and deleted with its
 * contents in Dispose; xUnit makes a new instance per test, so files never carry over. Downloads
 * run in the background, so tests poll their state until it settles.
 */
using System.Net;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Xunit;

namespace Taltenor.Tests.CoreCall;

public sealed class ChatFilesTests : IDisposable
{
    /// <summary>
    /// A fresh folder under the system temp path with a corecall- prefix, one per test instance.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("corecall-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Downloads_never_overwrite_a_file_already_there()
    {
        // With no clash the plain name is kept. With notes.pdf and notes (1).pdf taken, the next
        // free number, 2, is chosen.
        Assert.Equal(Path.Combine(_folder, "notes.pdf"), DownloadsFolder.UniqueUrl(_folder, "notes.pdf"));
        Write("notes.pdf", [1]);
        Write("notes (1).pdf", [1]);

        Assert.Equal(Path.Combine(_folder, "notes (2).pdf"), DownloadsFolder.UniqueUrl(_folder, "notes.pdf"));
    }

    [Theory]
    [InlineData("Q3: plan/draft?.ics", "Q3_ plan_draft_.ics")]
    [InlineData("report.  ", "report")]
    [InlineData("CON.txt", "_CON.txt")]
    [InlineData("nul", "_nul")]
    [InlineData("???", "download")]
    [InlineData("", "download")]
    public void Saved_names_are_ones_windows_accepts(string name, string safe) =>
        Assert.Equal(safe, DownloadsFolder.SafeFileName(name));

    [Fact]
    public void A_long_name_is_shortened_but_keeps_its_extension()
    {
        // A 305-character name is cut to at most 200 characters, and the .docx extension survives
        // the cut.
        var safe = DownloadsFolder.SafeFileName(new string('a', 300) + ".docx");
        Assert.EndsWith(".docx", safe);
        Assert.True(safe.Length <= 200);
    }

    [Fact]
    public void Files_are_refused_for_being_folders_unreadable_or_too_large()
    {
        var big = Path.Combine(_folder, "big.bin");
        // Setting the length makes a file one byte over SizeLimit without writing its contents.
        using (var stream = File.Create(big)) stream.SetLength(FilePrecheck.SizeLimit + 1);

        // A folder, a missing file and the oversized file each give their own refusal type, and
        // TooLarge carries the limit it broke.
        Assert.IsType<FileRefusal.IsDirectory>(Assert.Throws<FileRefusalException>(() => FilePrecheck.Prepare(_folder)).Refusal);
        Assert.IsType<FileRefusal.Unreadable>(Assert.Throws<FileRefusalException>(() => FilePrecheck.Prepare(Path.Combine(_folder, "gone.txt"))).Refusal);
        Assert.Equal(new FileRefusal.TooLarge(FilePrecheck.SizeLimit), Assert.Throws<FileRefusalException>(() => FilePrecheck.Prepare(big)).Refusal);

        // A file that passes keeps its name and takes its MIME type from the extension despite the
        // capitals. Its three bytes are not a picture, so it is not sent as an image.
        var file = FilePrecheck.Prepare(Write("Plan.PDF", [1, 2, 3]));
        Assert.Equal(("Plan.PDF", "application/pdf", 3L, false), (file.Name, file.MimeType, file.SizeBytes, file.AsImage));
    }

    [Fact]
    public void A_picture_goes_as_it_is_only_when_its_bytes_are_a_shown_type()
    {
        // The content, not the .jpg name, decides the type. The test expects image/png, sent as an
        // image from the original path unchanged.
        var png = Write("shot.jpg", [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13]);
        var prepared = ChatImagePrep.Prepare(png, NoChatImageCodec.Instance);
        Assert.Equal(("image/png", true, png), (prepared.MimeType, prepared.AsImage, prepared.Path));

        // Text under a .jpg name and two bytes under a .txt name both give NotAnImage, so neither
        // the extension nor a few bytes alone pass.
        var fake = Write("fake.jpg", "not a picture"u8.ToArray());
        var refusal = Assert.Throws<FileRefusalException>(() => ChatImagePrep.Prepare(fake, NoChatImageCodec.Instance)).Refusal;
        Assert.IsType<FileRefusal.NotAnImage>(refusal);
        Assert.IsType<FileRefusal.NotAnImage>(Assert.Throws<FileRefusalException>(
            () => ChatImagePrep.Prepare(Write("notes.txt", [0xFF, 0xD9]), NoChatImageCodec.Instance)).Refusal);
    }

    [Fact]
    public void A_picture_turned_on_its_side_reports_its_shown_size()
    {
        // Orientation 6 swaps the sides, so a 400×300 header reports 300×400. Without it the
        // header size stands, and a zero width gives null.
        Assert.Equal(new ChatImageSize(300, 400), ChatImagePrep.PixelSize("p.jpg", new Header(new(400, 300, Orientation: 6))));
        Assert.Equal(new ChatImageSize(400, 300), ChatImagePrep.PixelSize("p.jpg", new Header(new(400, 300))));
        Assert.Null(ChatImagePrep.PixelSize("p.jpg", new Header(new(0, 300))));
    }

    /// <summary>
    /// Returns a fixed header and never converts, so PixelSize can be checked without a real
    /// picture file.
    /// </summary>
    sealed class Header(ChatImageHeader header) : IChatImageCodec
    {
        public ChatImageHeader? ReadHeader(string path) => header;
        public bool ConvertToJpeg(string source, string target, double quality) => false;
    }

    [Fact]
    public void Releasing_a_picture_deletes_only_what_the_app_wrote()
    {
        // Root is static, so the test points it at its own folder and restores it in finally.
        // Tests run one at a time, so no other test sees the change.
        var root = TemporaryPictures.Root;
        TemporaryPictures.Root = Path.Combine(_folder, "pictures");
        try
        {
            var folder = TemporaryPictures.NewFolder();
            var pasted = Path.Combine(folder, "image.png");
            File.WriteAllBytes(pasted, [1]);
            var users = Write("holiday.png", [1]);

            // A file outside Root is left in place. The file in a folder from NewFolder is deleted
            // along with that folder, while Root itself remains.
            TemporaryPictures.Release(users);
            TemporaryPictures.Release(pasted);

            Assert.True(File.Exists(users));
            Assert.False(File.Exists(pasted));
            Assert.False(Directory.Exists(folder));
            Assert.True(Directory.Exists(TemporaryPictures.Root));
        }
        finally { TemporaryPictures.Root = root; }
    }

    /// <summary>
    /// Polls every 10 ms, at most 200 times (about 2 s), while the state is FetchingLink or
    /// Downloading. It then returns whatever state the download has reached.
    /// </summary>
    static async Task<FileDownloader.DownloadState> Settled(FileDownloader downloads, string id)
    {
        for (var i = 0; i < 200 && downloads.State(id) is FileDownloader.DownloadState.FetchingLink or FileDownloader.DownloadState.Downloading; i++)
            await Task.Delay(10);
        return downloads.State(id);
    }

    /// <summary>
    /// Every attachment uses id f1, the id its state is looked up by.
    /// </summary>
    static ChatAttachment Attachment(string name) => new() { Id = "f1", Name = name, MimeType = "text/plain", SizeBytes = 2 };

    [Fact]
    public async Task A_download_is_saved_under_a_safe_free_name_and_revealed()
    {
        Write("a_b.txt", [0]);
        var revealed = new List<string>();
        // The fetch delegate returns the two bytes of hi, and the link provider gives a link that
        // never expires.
        var downloads = new FileDownloader(_folder, (_, _) => Task.FromResult("hi"u8.ToArray()))
        {
            LinkProvider = _ => Task.FromResult(new FileDownloadLink { Url = new Uri("http://127.0.0.1/f1"), ExpiresAt = DateTimeOffset.MaxValue }),
            Reveal = revealed.Add,
        };

        // The slash in a/b.txt becomes an underscore. a_b.txt already exists, so the file is saved
        // as a_b (1).txt and revealed.
        downloads.Download(Attachment("a/b.txt"));
        var saved = Assert.IsType<FileDownloader.DownloadState.Saved>(await Settled(downloads, "f1"));

        Assert.Equal(Path.Combine(_folder, "a_b (1).txt"), saved.Path);
        Assert.Equal("hi", File.ReadAllText(saved.Path));
        Assert.Equal([saved.Path], revealed);

        // Asking again for the saved attachment reveals the same file at once instead of writing a
        // second copy. The folder therefore still holds two files.
        downloads.Download(Attachment("a/b.txt"));
        Assert.Equal([saved.Path, saved.Path], revealed);
        Assert.Equal(2, Directory.GetFiles(_folder).Length);
    }

    [Theory]
    [InlineData(404, DownloadFailure.Expired)]
    [InlineData(500, DownloadFailure.Network)]
    public async Task A_file_the_server_no_longer_has_reads_as_expired(int status, DownloadFailure failure)
    {
        // Failure at the link request: a 404 APIError reads as Expired and a 500 as Network.
        var viaLink = new FileDownloader(_folder, (_, _) => Task.FromResult(Array.Empty<byte>()))
        {
            LinkProvider = _ => Task.FromException<FileDownloadLink>(new APIError(status, "refused")),
        };
        // Failure at the byte fetch: the 404 case throws 410 here, so a 410 must also read as
        // Expired, while 500 reads as Network.
        var viaFetch = new FileDownloader(_folder, (_, _) => Task.FromException<byte[]>(
            new HttpRequestException("badServerResponse", null, (HttpStatusCode)(status == 404 ? 410 : status))))
        {
            LinkProvider = _ => Task.FromResult(new FileDownloadLink { Url = new Uri("http://127.0.0.1/f1"), ExpiresAt = DateTimeOffset.MaxValue }),
        };

        viaLink.Download(Attachment("x.txt"));
        viaFetch.Download(Attachment("x.txt"));

        Assert.Equal(new FileDownloader.DownloadState.Failed(failure), await Settled(viaLink, "f1"));
        Assert.Equal(new FileDownloader.DownloadState.Failed(failure), await Settled(viaFetch, "f1"));
    }
}
