// AvatarCropGeometry.swift + AvatarImageIO.swift — the avatar crop
// and the square-JPEG encoding.

namespace Taltenor.Core.Settings;

/// <summary>
/// The image power the avatar picker needs: the decoded pixel size
/// (EXIF orientation already applied) and the square JPEG rendering.
/// </summary>
public interface IAvatarImageCodec
{
    /// <summary>The decoded pixel size with EXIF orientation applied, or
    /// null when the bytes are not a decodable image.</summary>
    (int Width, int Height)? PixelSize(byte[] data);

    /// <summary>The crop rendered into a square JPEG below the upload cap,
    /// starting at <paramref name="quality"/> and lowering it in fixed
    /// steps until the cap is met; null when the source cannot be decoded or no step fits.</summary>
    byte[]? SquareJpeg(byte[] data, AvatarPicker.Crop crop, int side, double quality);
}
