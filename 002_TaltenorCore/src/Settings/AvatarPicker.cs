using System.Text.Json;

namespace Taltenor.Core.Settings;

// Picking a photo for the profile: what an avatar accepts and what it may become,
// decided here so a fake codec can exercise the limits without a decoder. The
// image is cropped to a centred square, downscaled to fit `MaximumDimension`,
// written as JPEG at `JpegQuality` and encoded as the `data:image/jpeg;base64,`
// URI the settings file stores.
public static class AvatarPicker
{
    // The longest side a saved avatar is downscaled to.
    public const int MaximumDimension = 512;
    public const double JpegQuality = 0.85;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, checked against both the file's measured length and the
    /// bytes read.
    /// </summary>
    public const long MaximumFileBytes = 5 * 1024 * 1024;

    // The file extensions the picker accepts, compared without case.
    public static readonly IReadOnlyList<string> Extensions =
        ["png", "jpg", "jpeg", "webp", "heic", "heif", "tif", "tiff"];

    /// <summary>
    /// Only the last extension counts, so "photo.JPG" is accepted and "photo.png.txt" is not.
    /// </summary>
    public static bool Accepts(string path) =>
        Extensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());

    public sealed class FailureException(Failure failure) : Exception(failure.ToString())
    {
        public Failure Failure { get; } = failure;
    }

    public enum Failure
    {
        NotAnImage,
        TooLargeEvenWhenScaled,
        FileTooLarge,
    }

    // The smaller side, centred — what fills the square the avatar draws into
    // without distorting a landscape photo into a wide picture.
    public readonly record struct Crop(int X, int Y, int Side);

    public static Crop CentreSquare(int width, int height)
    {
        int side = Math.Min(width, height);
        // Odd margins round down: 4000×3000 gives side 3000 at (500, 0), and 5×4 gives side 4 at
        // (0, 0).
        return new Crop((width - side) / 2, (height - side) / 2, side);
    }

    /// <summary>
    /// Every failure except NotAnImage shows the too-large message, so FileTooLarge shares it.
    /// </summary>
    public static string ErrorKey(Failure failure) => failure switch
    {
        Failure.NotAnImage => "settings.profile.unsupportedFormat",
        _ => "settings.profile.tooLarge",
    };

    public static string Encode(string path, IAvatarImageCodec codec)
    {
        byte[] data;
        try
        {
            // Measured before reading, so an oversized file is refused without
            // reading it.
            if (new FileInfo(path).Length > MaximumFileBytes)
                throw new FailureException(Failure.FileTooLarge);
            data = File.ReadAllBytes(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file is reported as not an image. The size refusal is not an
            // I/O exception, so it passes through unchanged.
            throw new FailureException(Failure.NotAnImage);
        }
        return Encode(data, codec);
    }

    // The same, over bytes already in hand.
    public static string Encode(byte[] data, IAvatarImageCodec codec)
    {
        // Checked against the bytes read, not the size measured before them: a
        // file that grows between the two cannot then slip the ceiling.
        if (data.Length > MaximumFileBytes) throw new FailureException(Failure.FileTooLarge);
        var size = codec.PixelSize(data);
        // A null size or a zero side means the codec could not read the data.
        if (size is not { Width: > 0, Height: > 0 }) throw new FailureException(Failure.NotAnImage);
        var encoded = codec.SquareJpeg(data, CentreSquare(size.Value.Width, size.Value.Height), MaximumDimension, JpegQuality)
            ?? throw new FailureException(Failure.NotAnImage);
        // Base64 takes 4 characters per 3 bytes, so the ceiling below allows roughly 1,050,000
        // bytes of JPEG after the 23-character prefix.
        var uri = "data:image/jpeg;base64," + Convert.ToBase64String(encoded);
        // A photo downscaled and re-encoded at this size is a small fraction of it,
        // so a string this long means the codec handed back something else.
        if (uri.Length > 1_400_000) throw new FailureException(Failure.TooLargeEvenWhenScaled);
        return uri;
    }
}
