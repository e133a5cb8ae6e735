/*
 * Gives the effect pipelines the D3D11 usage, bind, CPU-access, sampler filter, address and
 * comparison values, both as plain uint constants and as typed enums. The usage, bind and access
 * values are taken from D3D11Device, so each has one source. The sampler values are defined by the
 * enums at the end and cast back for the constants.
 */
using Taltenor.Media.Rendering;

namespace Taltenor.Media.Interop;

/// <summary>D3D11 constants, under the names the effect pipelines use; most are <see cref="D3D11Device"/>'s own.</summary>
internal static class D3d11
{
    public const uint UsageDefault = D3D11Device.UsageDefault;
    public const uint UsageDynamic = D3D11Device.UsageDynamic;
    public const uint UsageStaging = D3D11Device.UsageStaging;
    public const uint BindConstantBuffer = D3D11Device.BindConstantBuffer;
    public const uint BindShaderResource = D3D11Device.BindShaderResource;
    public const uint BindRenderTarget = D3D11Device.BindRenderTarget;
    public const uint CpuAccessWrite = D3D11Device.CpuAccessWrite;
    public const uint CpuAccessRead = D3D11Device.CpuAccessRead;
    /// <summary>
    /// These are cast from the enums below, so the constant and the enum member cannot disagree.
    /// </summary>
    public const uint FilterMinMagMipLinear = (uint)SamplerFilter.MinMagMipLinear;
    public const uint TextureAddressClamp = (uint)TextureAddressMode.Clamp;
    public const uint ComparisonNever = (uint)ComparisonFunc.Never;
}

/// <summary>D3D11_USAGE.</summary>
internal enum Usage : uint
{
    Default = D3D11Device.UsageDefault,
    Dynamic = D3D11Device.UsageDynamic,
    Staging = D3D11Device.UsageStaging,
}

/// <summary>D3D11_BIND_FLAG.</summary>
[Flags]
internal enum BindFlag : uint
{
    /// <summary>
    /// These are flag enums, so members can be combined with |, such as ShaderResource |
    /// RenderTarget.
    /// </summary>
    ConstantBuffer = D3D11Device.BindConstantBuffer,
    ShaderResource = D3D11Device.BindShaderResource,
    RenderTarget = D3D11Device.BindRenderTarget,
}

/// <summary>D3D11_CPU_ACCESS_FLAG.</summary>
[Flags]
internal enum CpuAccessFlag : uint
{
    Write = D3D11Device.CpuAccessWrite,
    Read = D3D11Device.CpuAccessRead,
}

/// <summary>D3D11_FILTER.</summary>
internal enum SamplerFilter : uint
{
    MinMagMipLinear = 0x15,
}

/// <summary>D3D11_TEXTURE_ADDRESS_MODE.</summary>
internal enum TextureAddressMode : uint
{
    Clamp = 3,
}

/// <summary>D3D11_COMPARISON_FUNC.</summary>
internal enum ComparisonFunc : uint
{
    Never = 1,
}
