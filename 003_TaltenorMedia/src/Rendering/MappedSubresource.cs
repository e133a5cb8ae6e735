/*
 * Mirrors D3D11's mapped view: a data pointer plus row and slice strides.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct MappedSubresource
{
    public nint Data;
    public uint RowPitch;
    public uint DepthPitch;
}
