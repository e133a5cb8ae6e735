/*
 * Holds a hardware Direct3D 11 device and its immediate context as raw COM pointers, with the flag
 * values used to create and map its resources. From the device it queries a DXGI device, and wraps
 * that as a WinRT device for the composition API. Dispose releases context and device.
 */
using System;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering;

/// <summary>
/// A hardware D3D11 device on its immediate context, with BGRA support, as the compositor API
/// consumes it.
/// </summary>
internal sealed unsafe partial class D3D11Device : IDisposable
{
    /// <summary>
    /// Without this creation flag the device cannot share B8G8R8A8 surfaces with composition.
    /// </summary>
    const uint CreateBgraSupport = 0x20;
    const int DriverTypeHardware = 1;
    /// <summary>
    /// D3D11CreateDevice expects the D3D11 SDK version constant, which is 7.
    /// </summary>
    const uint SdkVersion = 7;
    public const uint UsageDefault = 0;
    public const uint UsageDynamic = 2;
    public const uint BindConstantBuffer = 0x4;
    public const uint BindShaderResource = 0x8;
    public const uint CpuAccessWrite = 0x10000;
    const uint MapWriteDiscard = 4;
    public const uint UsageStaging = 3;
    public const uint BindRenderTarget = 0x20;
    public const uint CpuAccessRead = 0x20000;
    const uint MapReadOnly = 1;

    [DllImport("d3d11.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags,
        int* featureLevels, uint featureLevelCount, uint sdkVersion,
        nint* device, int* featureLevel, nint* context);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, nint* graphicsDevice);

    public nint Device { get; private set; }

    public nint Context { get; private set; }

    public int FeatureLevel { get; }

    public string Adapter { get; }

    public nint DxgiDevice() => ComCall.Require(Device, Iid.IDXGIDevice, "ID3D11Device");

    /// <summary>A WinRT device for CompositionGraphicsDevice.CreateDrawingSurface2, which takes no COM objects.</summary>
    public nint WinRTDevice()
    {
        nint dxgi = DxgiDevice();
        try
        {
            nint winRT = 0;
            ComCall.Check(CreateDirect3D11DeviceFromDXGIDevice(dxgi, &winRT), "CreateDirect3D11DeviceFromDXGIDevice");
            return winRT;
        }
        finally
        {
            // Released even when the WinRT call throws, so the queried DXGI reference never leaks.
            ComCall.Release(dxgi);
        }
    }

    public void Dispose()
    {
        ComCall.Release(Context);
        ComCall.Release(Device);
        // Zeroing afterwards keeps the properties from handing out pointers already released.
        Context = 0;
        Device = 0;
    }

    /// <summary>
    /// Field order must match the native D3D11_BOX: a texel region as left, top, front, right,
    /// bottom, back.
    /// </summary>
    struct Box
    {
        public uint Left;
        public uint Top;
        public uint Front;
        public uint Right;
        public uint Bottom;
        public uint Back;
    }

    /// <summary>
    /// Matches D3D11_SUBRESOURCE_DATA: initial data pointer, row pitch and slice pitch in bytes.
    /// </summary>
    struct SubresourceData
    {
        public nint SysMem;
        public uint SysMemPitch;
        public uint SysMemSlicePitch;
    }
}
