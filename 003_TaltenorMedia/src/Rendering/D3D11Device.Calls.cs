/*
 * Wraps a Direct3D 11 device and its immediate context, reaching each method through a raw vtable
 * slot index rather than a projection. Create asks for a hardware device with a fallback list of
 * feature levels and reads the adapter's name through DXGI. Creation calls and Map pass their
 * HRESULT to ComCall.Check, which turns a failure into an exception; the other context calls
 * return void. A pass binds its input, render target, viewport, shaders, constant buffer, samplers
 * and views, then calls Draw. The clear methods then unbind those views and targets, so a texture
 * can change roles between passes.
 */
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering;

// The device's calls: ID3D11Device and ID3D11DeviceContext through their vtables, in the Windows SDK's slot order.
internal sealed unsafe partial class D3D11Device
{
    /// <summary>
    /// The value of D3D11_PRIMITIVE_TOPOLOGY_TRIANGLELIST, so every three vertices make one
    /// triangle.
    /// </summary>
    const int TopologyTriangleList = 4;
    /// <summary>
    /// E_INVALIDARG, which Create uses to spot a runtime that rejects the 11.1 entry.
    /// </summary>
    const int InvalidArg = unchecked((int)0x80070057);
    /// <summary>
    /// The number of pixel shader resource slots, from 0 up, that ClearPixelShaderResources sets to
    /// null; a view bound at a higher slot stays bound.
    /// </summary>
    const int PixelShaderSlots = 8;

    /// <summary>
    /// Private, so Create is the only way to get an instance; it receives the device and context
    /// pointers that D3D11CreateDevice filled in.
    /// </summary>
    D3D11Device(nint device, nint context, int featureLevel, string adapter)
    {
        Device = device;
        Context = context;
        FeatureLevel = featureLevel;
        Adapter = adapter;
    }

    /// <summary>A hardware device at the highest feature level the driver grants, from 11.1 down to 10.0.</summary>
    public static D3D11Device Create()
    {
        // The list runs from highest to lowest, and the driver grants the first entry it supports.
        // The retry at levels + 1 with a count of 3 drops only the 11.1 entry.
        int* levels = stackalloc int[] { 0xb100, 0xb000, 0xa100, 0xa000 };
        nint device = 0, context = 0;
        int level = 0;
        // Null adapter, driver type hardware, no software module; BGRA support is requested in the
        // flags.
        int hr = D3D11CreateDevice(0, DriverTypeHardware, 0, CreateBgraSupport, levels, 4, SdkVersion, &device, &level, &context);
        if (hr == InvalidArg) // a runtime without 11.1 refuses the whole list
            hr = D3D11CreateDevice(0, DriverTypeHardware, 0, CreateBgraSupport, levels + 1, 3, SdkVersion, &device, &level, &context);
        // Runs after the retry, so it throws only if the last attempt failed.
        ComCall.Check(hr, "D3D11CreateDevice");
        return new D3D11Device(device, context, level, AdapterName(device));
    }

    /// <summary>The adapter's description, through IDXGIDevice.GetAdapter and IDXGIAdapter.GetDesc.</summary>
    static string AdapterName(nint device)
    {
        // dxgi is 0 if the device does not expose IDXGIDevice. adapter starts at 0, so the finally
        // block releases only what was obtained.
        nint dxgi = ComCall.Query(device, Iid.IDXGIDevice), adapter = 0;
        try
        {
            // Slot 7 of IDXGIDevice is GetAdapter. A missing interface or a failed call gives a
            // placeholder name instead of an exception, so device creation never fails over the
            // name alone.
            if (dxgi == 0 || ((delegate* unmanaged[Stdcall]<nint, nint*, int>)ComCall.Slot(dxgi, 7))(dxgi, &adapter) < 0) return "unknown adapter";
            AdapterDesc desc;
            // Slot 8 of IDXGIAdapter is GetDesc.
            if (((delegate* unmanaged[Stdcall]<nint, AdapterDesc*, int>)ComCall.Slot(adapter, 8))(adapter, &desc) < 0) return "unknown adapter";
            return new string(desc.Description);
        }
        finally
        {
            // Runs on every return, including the placeholder ones, and releases the adapter
            // before the DXGI device it came from.
            ComCall.Release(adapter);
            ComCall.Release(dxgi);
        }
    }

    /// <summary>ID3D11Device.GetDeviceRemovedReason: 0 while the device holds.</summary>
    public int RemovedReason => Device == 0 ? 0 : ((delegate* unmanaged[Stdcall]<nint, int>)ComCall.Slot(Device, 39))(Device);

    /// <summary>ID3D11Texture2D.GetDesc.</summary>
    public static Texture2DDesc Describe(nint texture)
    {
        // GetDesc returns void, so no HRESULT is checked. texture must be a live ID3D11Texture2D
        // pointer.
        Texture2DDesc desc;
        ((delegate* unmanaged[Stdcall]<nint, Texture2DDesc*, void>)ComCall.Slot(texture, 10))(texture, &desc);
        return desc;
    }

    /// <summary>
    /// The buffer is created without initial data (null SubresourceData), so its contents are
    /// written later through Map or UpdateSubresource.
    /// </summary>
    public nint CreateBuffer(BufferDesc desc)
    {
        nint buffer = 0;
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, BufferDesc*, SubresourceData*, nint*, int>)ComCall.Slot(Device, 3))(Device, &desc, null, &buffer),
            "ID3D11Device.CreateBuffer");
        return buffer;
    }

    /// <summary>A texture, filled from <paramref name="init"/> (rows <paramref name="rowPitch"/> bytes apart) when it is given.</summary>
    public nint CreateTexture2D(Texture2DDesc desc, ReadOnlySpan<byte> init = default, uint rowPitch = 0)
    {
        // An empty init fixes to a null pointer, and then no initial data is passed at all. When
        // init is given, Direct3D reads desc.Height rows that are rowPitch bytes apart, so init
        // must be at least that long.
        nint texture = 0;
        fixed (byte* data = init)
        {
            var initial = new SubresourceData { SysMem = (nint)data, SysMemPitch = rowPitch };
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, Texture2DDesc*, SubresourceData*, nint*, int>)ComCall.Slot(Device, 5))(
                Device, &desc, init.IsEmpty ? null : &initial, &texture), "ID3D11Device.CreateTexture2D");
        }
        return texture;
    }

    /// <summary>
    /// A null view description makes a view of the whole resource in its own format; the same holds
    /// for CreateRenderTargetView.
    /// </summary>
    public nint CreateShaderResourceView(nint resource)
    {
        nint view = 0;
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, nint, void*, nint*, int>)ComCall.Slot(Device, 7))(Device, resource, null, &view),
            "ID3D11Device.CreateShaderResourceView");
        return view;
    }

    public nint CreateRenderTargetView(nint resource)
    {
        nint view = 0;
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, nint, void*, nint*, int>)ComCall.Slot(Device, 9))(Device, resource, null, &view),
            "ID3D11Device.CreateRenderTargetView");
        return view;
    }

    /// <summary>
    /// Class linkage is 0, so the shader uses none. The pixel shader below follows the same pattern
    /// at slot 15.
    /// </summary>
    public nint CreateVertexShader(byte[] bytecode)
    {
        nint shader = 0;
        fixed (byte* code = bytecode)
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, byte*, nuint, nint, nint*, int>)ComCall.Slot(Device, 12))(Device, code, (nuint)bytecode.Length, 0, &shader),
                "ID3D11Device.CreateVertexShader");
        return shader;
    }

    public nint CreatePixelShader(byte[] bytecode)
    {
        nint shader = 0;
        fixed (byte* code = bytecode)
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, byte*, nuint, nint, nint*, int>)ComCall.Slot(Device, 15))(Device, code, (nuint)bytecode.Length, 0, &shader),
                "ID3D11Device.CreatePixelShader");
        return shader;
    }

    /// <summary>
    /// Slot 23 of ID3D11Device is CreateSamplerState.
    /// </summary>
    public nint CreateSampler(SamplerDesc desc)
    {
        nint sampler = 0;
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, SamplerDesc*, nint*, int>)ComCall.Slot(Device, 23))(Device, &desc, &sampler),
            "ID3D11Device.CreateSamplerState");
        return sampler;
    }

    // ------------------------------------------------------------- the immediate context

    public void CopyResource(nint destination, nint source) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, void>)ComCall.Slot(Context, 47))(Context, destination, source);

    /// <summary>ID3D11DeviceContext.UpdateSubresource of a whole subresource 0.</summary>
    public void UpdateSubresource(nint resource, byte* data, uint rowPitch) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, Box*, void*, uint, uint, void>)ComCall.Slot(Context, 48))(Context, resource, 0, null, data, rowPitch, 0);

    /// <summary>
    /// Maps subresource 0 with flags 0; a call to Unmap on the same resource must follow before the
    /// GPU uses it again.
    /// </summary>
    public MappedSubresource MapRead(nint resource) => Map(resource, MapReadOnly);

    public MappedSubresource MapDiscard(nint resource) => Map(resource, MapWriteDiscard);

    /// <summary>
    /// Shared by MapRead and MapDiscard, which differ only in the D3D11_MAP type.
    /// </summary>
    MappedSubresource Map(nint resource, uint type)
    {
        MappedSubresource mapped;
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, nint, uint, uint, uint, MappedSubresource*, int>)ComCall.Slot(Context, 14))(Context, resource, 0, type, 0, &mapped),
            "ID3D11DeviceContext.Map");
        return mapped;
    }

    /// <summary>
    /// Ends a Map of subresource 0.
    /// </summary>
    public void Unmap(nint resource) =>
        ((delegate* unmanaged[Stdcall]<nint, nint, uint, void>)ComCall.Slot(Context, 15))(Context, resource, 0);

    /// <summary>No vertex buffers: the vertex shader makes one triangle over the viewport from SV_VertexID.</summary>
    public void SetFullScreenTriangleInput()
    {
        ((delegate* unmanaged[Stdcall]<nint, nint, void>)ComCall.Slot(Context, 17))(Context, 0);
        ((delegate* unmanaged[Stdcall]<nint, int, void>)ComCall.Slot(Context, 24))(Context, TopologyTriangleList);
    }

    /// <summary>OMSetRenderTargets: one target, or several for a shader with more than one output.</summary>
    public void SetRenderTarget(params ReadOnlySpan<nint> targets)
    {
        // The depth-stencil view is 0, so there is no depth testing. The span is pinned only for
        // the call, because the context keeps its own references to the views.
        fixed (nint* views = targets)
            ((delegate* unmanaged[Stdcall]<nint, uint, nint*, nint, void>)ComCall.Slot(Context, 33))(Context, (uint)targets.Length, views, 0);
    }

    /// <summary>
    /// Binds zero targets, which unbinds whatever render targets were set.
    /// </summary>
    public void ClearRenderTarget() =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint*, nint, void>)ComCall.Slot(Context, 33))(Context, 0, null, 0);

    /// <summary>
    /// Sets exactly one viewport.
    /// </summary>
    public void SetViewport(Viewport viewport) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, Viewport*, void>)ComCall.Slot(Context, 44))(Context, 1, &viewport);

    /// <summary>
    /// Slot 11 is VSSetShader and slot 9 is PSSetShader, both set without class instances.
    /// </summary>
    public void SetShaders(nint vertexShader, nint pixelShader)
    {
        ((delegate* unmanaged[Stdcall]<nint, nint, nint*, uint, void>)ComCall.Slot(Context, 11))(Context, vertexShader, null, 0);
        ((delegate* unmanaged[Stdcall]<nint, nint, nint*, uint, void>)ComCall.Slot(Context, 9))(Context, pixelShader, null, 0);
    }

    /// <summary>
    /// Binds to b0 of the pixel stage; SetVertexConstantBuffer does the same for the vertex stage
    /// at slot 7.
    /// </summary>
    public void SetPixelConstantBuffer(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)ComCall.Slot(Context, 16))(Context, 0, 1, &buffer);

    public void SetVertexConstantBuffer(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)ComCall.Slot(Context, 7))(Context, 0, 1, &buffer);

    /// <summary>PSSetSamplers from slot 0: one sampler, or several for a shader that reads more.</summary>
    public void SetPixelSampler(params ReadOnlySpan<nint> samplers)
    {
        // Binds samplers to consecutive slots from s0, one per span element.
        fixed (nint* list = samplers)
            ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)ComCall.Slot(Context, 10))(Context, 0, (uint)samplers.Length, list);
    }

    /// <summary>
    /// Binds views to t0 onward. Slots past views.Length keep whatever an earlier pass bound there,
    /// which is why ClearPixelShaderResources follows each draw.
    /// </summary>
    public void SetPixelShaderResources(ReadOnlySpan<nint> views)
    {
        fixed (nint* list = views)
            ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)ComCall.Slot(Context, 8))(Context, 0, (uint)views.Length, list);
    }

    /// <summary>Unbinds the pixel shader's inputs, so a texture can be a render target in the next pass.</summary>
    public void ClearPixelShaderResources()
    {
        // stackalloc memory is not guaranteed to be zeroed, so it is cleared explicitly to get
        // eight null views.
        nint* none = stackalloc nint[PixelShaderSlots];
        new Span<nint>(none, PixelShaderSlots).Clear();
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, void>)ComCall.Slot(Context, 8))(Context, 0, PixelShaderSlots, none);
    }

    /// <summary>
    /// The start vertex is 0, so SV_VertexID runs from 0 to vertexCount - 1.
    /// </summary>
    public void Draw(int vertexCount) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, void>)ComCall.Slot(Context, 13))(Context, (uint)vertexCount, 0);
}
