using System.Buffers.Binary;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// What the platform codec knows about a still image: its size and EXIF orientation.
/// </summary>
public readonly record struct ChatImageHeader(int Width, int Height, int Orientation = 1);

/// <summary>Behavior for a platform that supplies no codec: no header is read and
/// nothing is converted.</summary>
public sealed class NoChatImageCodec : IChatImageCodec
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoChatImageCodec Instance = new();
    /// <summary>
    /// Null means the size and orientation are unknown.
    /// </summary>
    public ChatImageHeader? ReadHeader(string path) => null;
    /// <summary>
    /// False reports that no JPEG was written.
    /// </summary>
    public bool ConvertToJpeg(string source, string target, double quality) => false;
}
