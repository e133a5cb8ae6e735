/*
 * Mirrors the DXGI adapter description, with the name as a fixed 128-character UTF-16 buffer and
 * the adapter LUID split into two fields.
 */
namespace Taltenor.Media.Rendering;

internal unsafe struct AdapterDesc
{
    public fixed char Description[128];   // WCHAR Description[128]
    public uint VendorId;
    public uint DeviceId;
    public uint SubSysId;
    public uint Revision;
    public nuint DedicatedVideoMemory;
    public nuint DedicatedSystemMemory;
    public nuint SharedSystemMemory;
    public uint LuidLow;             // LUID AdapterLuid
    public int LuidHigh;
}
