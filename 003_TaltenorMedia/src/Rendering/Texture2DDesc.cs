/*
 * Sequential mirror of D3D11's 2D texture description, with the nested sample description
 * flattened into SampleCount and SampleQuality so the layout still matches.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct Texture2DDesc
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public uint Format;
    public uint SampleCount;      // SampleDesc.Count
    public uint SampleQuality;    // SampleDesc.Quality
    public uint Usage;            // D3D11_USAGE
    public uint BindFlags;
    public uint CpuAccessFlags;
    public uint MiscFlags;
}
