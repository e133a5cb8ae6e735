/*
 * Declares the native HLSL compiler entry point and the optimisation flag for compiling the shader
 * sources.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

internal static partial class ShaderCompiler
{
    // D3DCOMPILE_OPTIMIZATION_LEVEL3; debug off
    private const uint OptimizationLevel3 = 1u << 15;

    /// <summary>
    /// Loaded from System32 only. Names are narrow byte strings, and code and errors receive blob
    /// pointers.
    /// </summary>
    [DllImport("d3dcompiler_47.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern unsafe int D3DCompile(
        byte* source, nuint sourceSize,
        byte* sourceName, nint defines, nint include,
        byte* entryPoint, byte* target,
        uint flags1, uint flags2,
        nint* code, nint* errors);
}
