/*
 * Sequential mirror of D3D11's sampler description. The enum fields stay raw uints, and the four
 * Border floats stand in for the native border colour array.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct SamplerDesc
{
    public uint Filter;           // D3D11_FILTER
    public uint AddressU;         // D3D11_TEXTURE_ADDRESS_MODE
    public uint AddressV;
    public uint AddressW;
    public float MipLodBias;
    public uint MaxAnisotropy;
    public uint ComparisonFunc;   // D3D11_COMPARISON_FUNC
    public float Border0, Border1, Border2, Border3;
    public float MinLod;
    public float MaxLod;
}
