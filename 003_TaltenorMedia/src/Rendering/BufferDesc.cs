/*
 * Sequential-layout mirror of the Direct3D 11 buffer description, whose field order must match the
 * native struct.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct BufferDesc
{
    public uint ByteWidth;
    public uint Usage;
    public uint BindFlags;
    public uint CpuAccessFlags;
    public uint MiscFlags;
    public uint StructureByteStride;
}
