namespace Taltenor.Media.Rendering;

internal static class Dxgi
{
    public const uint FormatB8G8R8A8 = 87;   // DXGI_FORMAT_B8G8R8A8_UNORM
    public const uint FormatR8 = 61;         // DXGI_FORMAT_R8_UNORM
    public const uint FormatR8G8 = 49;       // DXGI_FORMAT_R8G8_UNORM
}
