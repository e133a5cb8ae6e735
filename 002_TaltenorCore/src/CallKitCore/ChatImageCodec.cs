namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Reads chat image headers and converts chat images to JPEG.
/// </summary>
public interface IChatImageCodec
{
    /// <summary>The image header at the path, or null when it cannot be read.</summary>
    ChatImageHeader? ReadHeader(string path);

    /// <summary>Converts the source image into a JPEG at the target path.</summary>
    bool ConvertToJpeg(string source, string target, double quality);
}

/// <summary>
/// Decodes chat image bytes, bounded by a maximum pixel side.
/// </summary>
public interface IChatImageDecoder
{
    /// <summary>
    /// maximumPixelSide is in pixels and bounds each side of the decoded image, however large the
    /// source is.
    /// </summary>
    IChatImage Decode(byte[] data, int maximumPixelSide);
}
