/*
 * DXGI format numbers used here: 8-bit BGRA and RGBA, BGRA's sRGB variant, one- and two-channel
 * 8-bit formats, and 16-bit float RGBA.
 */
namespace Taltenor.Media.Rendering;

internal static class Dxgi
{
    public const uint B8G8R8A8Unorm = 87;      // DXGI_FORMAT_B8G8R8A8_UNORM
    public const uint R8Unorm = 61;            // DXGI_FORMAT_R8_UNORM
    public const uint R8G8Unorm = 49;          // DXGI_FORMAT_R8G8_UNORM
    public const uint R16G16B16A16Float = 10;  // DXGI_FORMAT_R16G16B16A16_FLOAT
    public const uint R8G8B8A8Unorm = 28;      // DXGI_FORMAT_R8G8B8A8_UNORM
    public const uint B8G8R8A8UnormSrgb = 91;  // DXGI_FORMAT_B8G8R8A8_UNORM_SRGB
}
