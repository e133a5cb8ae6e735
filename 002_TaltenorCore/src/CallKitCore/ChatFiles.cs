namespace Taltenor.Core.CallKitCore;

/// <summary>The checks a file passes before it is offered for upload.</summary>
public static class FilePrecheck
{
    /// <summary>The largest file chat uploads, as the server allows.</summary>
    public const long SizeLimit = 25 * 1024 * 1024;

    /// <summary>
    /// Keys are compared ignoring case, so ".JPG" and ".jpg" find the same type. Path.GetExtension
    /// keeps the dot, so every key carries it.
    /// </summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".heic"] = "image/heic", [".heif"] = "image/heif", [".bmp"] = "image/bmp",
        [".tif"] = "image/tiff", [".tiff"] = "image/tiff", [".svg"] = "image/svg+xml",
        [".pdf"] = "application/pdf", [".txt"] = "text/plain", [".csv"] = "text/csv", [".md"] = "text/markdown",
        [".json"] = "application/json", [".zip"] = "application/zip", [".ics"] = "text/calendar",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".ppt"] = "application/vnd.ms-powerpoint",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4", [".mov"] = "video/quicktime",
    };

    /// <summary>The MIME type named by the path's extension; application/octet-stream when unknown.</summary>
    public static string MimeType(string path) =>
        MimeTypes.GetValueOrDefault(Path.GetExtension(path)) ?? "application/octet-stream";

    /// <summary>
    /// The file at <paramref name="path"/>, ready to upload.
    /// </summary>
    /// <exception cref="FileRefusalException">A folder, a file that can't be read, or one over <see cref="SizeLimit"/>.</exception>
    public static PreparedFile Prepare(string path)
    {
        // A folder is refused first; otherwise opening it below would land in the catch and be
        // reported as unreadable.
        if (Directory.Exists(path)) throw new FileRefusalException(new FileRefusal.IsDirectory());
        long size;
        try
        {
            // Sharing read, write and delete lets a file another app still holds open be measured.
            // Only its length at this moment is checked.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            size = stream.Length;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new FileRefusalException(new FileRefusal.Unreadable());
        }
        // The limit is inclusive: a file of exactly 25 MiB (26,214,400 bytes) passes, and one byte
        // more is refused.
        if (size > SizeLimit) throw new FileRefusalException(new FileRefusal.TooLarge(SizeLimit));
        return new PreparedFile
        {
            Path = path,
            Name = Path.GetFileName(path),
            MimeType = MimeType(path),
            SizeBytes = size,
            AsImage = ChatImagePrep.IsPicture(path),
        };
    }
}

/// <summary>Turns a picture file into one chat shows inline: JPEG, PNG, GIF or WebP, converting others to JPEG.</summary>
public static class ChatImagePrep
{
    public const double JpegQuality = 0.85;

    /// <summary>The picture types the file pickers offer.</summary>
    public static readonly IReadOnlyList<string> PickableExtensions =
        [".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".heif", ".bmp", ".tif", ".tiff"];

    public static bool IsPicture(string path) =>
        PickableExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The picture ready to upload as one. A file already in a type chat shows goes as it is;
    /// any other picture is converted to a JPEG in <see cref="TemporaryPictures"/>.
    /// </summary>
    /// <exception cref="FileRefusalException">Not a picture that can be read, or a refusal of <see cref="FilePrecheck"/>.</exception>
    public static PreparedFile Prepare(string path, IChatImageCodec images)
    {
        // The original is checked first, so a folder, an unreadable file or one over the limit is
        // refused before anything is converted.
        var file = FilePrecheck.Prepare(path);
        // The first bytes decide, not the extension: a JPEG named ".png" goes as image/jpeg, and a
        // JPEG, PNG, GIF or WebP goes even under an extension IsPicture doesn't list.
        if (ShownAsIs(path) is { } mimeType) return file with { MimeType = mimeType, AsImage = true };

        var folder = TemporaryPictures.NewFolder();
        var converted = Path.Combine(folder, Path.GetFileNameWithoutExtension(path) + ".jpg");
        // A conversion counts only when the codec reports success and the JPEG is actually on
        // disk.
        if (!IsPicture(path) || !images.ConvertToJpeg(path, converted, JpegQuality) || !File.Exists(converted))
        {
            // The path lies under Root, so the file, if any, and the folder made just above both
            // go.
            TemporaryPictures.Release(converted);
            throw new FileRefusalException(new FileRefusal.NotAnImage());
        }
        // The JPEG is measured again because conversion can change its size. Its own name, ending
        // in .jpg, is what the upload carries.
        return FilePrecheck.Prepare(converted) with { MimeType = "image/jpeg", AsImage = true };
    }

    /// <summary>The picture's size as it is shown, turned by its orientation; null when unknown.</summary>
    public static ChatImageSize? PixelSize(string path, IChatImageCodec images) =>
        images.ReadHeader(path) is { Width: > 0, Height: > 0 } header
            ? header.Orientation is >= 5 and <= 8
                ? new ChatImageSize(header.Height, header.Width)
                : new ChatImageSize(header.Width, header.Height)
            : null;

    /// <summary>The MIME type of a file whose first bytes are a JPEG, PNG, GIF or WebP; null otherwise.</summary>
    private static string? ShownAsIs(string path)
    {
        // Twelve bytes covers the longest signature checked: WebP's "RIFF", four size bytes, then
        // "WEBP".
        Span<byte> head = stackalloc byte[12];
        int read;
        try
        {
            using var stream = File.OpenRead(path);
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new FileRefusalException(new FileRefusal.Unreadable());
        }
        // A file shorter than a signature matches none of the patterns below, so an empty or tiny
        // file gives null.
        head = head[..read];
        if (head is [0xFF, 0xD8, 0xFF, ..]) return "image/jpeg";
        if (head is [0x89, (byte)'P', (byte)'N', (byte)'G', ..]) return "image/png";
        if (head is [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..]) return "image/gif";
        // Bytes 4 to 7 hold the RIFF chunk size and may be anything.
        if (head is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P']) return "image/webp";
        return null;
    }
}

/// <summary>
/// Pictures the app writes for an upload (converted, pasted): each in a folder of its own under
/// the temporary folder, removed once the upload no longer needs it.
/// </summary>
public static class TemporaryPictures
{
    /// <summary>
    /// Release judges paths against the value held when it runs, so changing Root leaves pictures
    /// written earlier beyond its reach.
    /// </summary>
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "Taltenor", "Pictures");

    /// <summary>A new, empty folder for one picture.</summary>
    public static string NewFolder()
    {
        // A fresh name per picture, so two uploads of files with the same name never share a
        // folder.
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Deletes <paramref name="path"/> and its folder once empty, but only when the app wrote it:
    /// a path outside <see cref="Root"/> is the user's own file and is left alone.
    /// </summary>
    public static void Release(string path)
    {
        // The trailing separator stops a sibling such as "PicturesOld" from passing the prefix
        // test. Trimming first gives the same prefix whether Root ends in a separator or not.
        var root = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return; }
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            if (File.Exists(full)) File.Delete(full);
            var folder = Path.GetDirectoryName(full);
            // The length test keeps Root itself: with Root "/tmp/T/P", the prefix is "/tmp/T/P/"
            // (9 characters), and a file "/tmp/T/P/a.jpg" has folder "/tmp/T/P" (8), which is not
            // deleted.
            if (folder is not null && folder.Length >= root.Length && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>An upload that stopped making progress for <see cref="FileUploadCoordinator.StallLimit"/>.</summary>
public sealed class UploadStalledException : Exception
{
    public UploadStalledException() : base("The upload stopped making progress.") { }
}
