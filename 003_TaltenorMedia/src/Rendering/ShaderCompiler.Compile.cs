/*
 * Compiles HLSL through D3DCompile and copies the bytecode out of its blob. On failure, the error
 * blob's text goes into the exception. Both blobs are released whatever happens.
 */
using System.Runtime.InteropServices;
using System.Text;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering;

internal static partial class ShaderCompiler
{
    /// <summary>HLSL source to bytecode; a failed compile throws with the compiler's own message.</summary>
    public static unsafe byte[] Compile(string source, string entryPoint, string target)
    {
        // The source is passed with an explicit length, so it needs no terminator. The entry point
        // and profile are read as C strings, so "\0" is appended to them.
        byte[] text = Encoding.UTF8.GetBytes(source);
        byte[] entry = Encoding.ASCII.GetBytes(entryPoint + "\0");
        byte[] profile = Encoding.ASCII.GetBytes(target + "\0");
        nint code = 0, errors = 0;
        try
        {
            int hr;
            fixed (byte* s = text, e = entry, t = profile)
                hr = D3DCompile(s, (nuint)text.Length, null, 0, 0, e, t, OptimizationLevel3, 0, &code, &errors);
            if (hr < 0)
            {
                // The text is trimmed of trailing NUL and newline characters; without an error
                // blob, the message is empty.
                string message = errors != 0 ? Marshal.PtrToStringAnsi((nint)BlobPointer(errors), (int)BlobSize(errors)).TrimEnd('\0', '\n') : "";
                throw new COMException($"D3DCompile {entryPoint} ({target}) failed (0x{hr:X8}): {message}", hr);
            }
            // Copied into a managed array because the blob's memory is released in the finally
            // block.
            return new ReadOnlySpan<byte>(BlobPointer(code), (int)BlobSize(code)).ToArray();
        }
        finally
        {
            ComCall.Release(errors);
            ComCall.Release(code);
        }
    }

    // ID3DBlob: GetBufferPointer, GetBufferSize.
    private static unsafe void* BlobPointer(nint blob) => ((delegate* unmanaged[Stdcall]<nint, void*>)ComCall.Slot(blob, 3))(blob);

    private static unsafe nuint BlobSize(nint blob) => ((delegate* unmanaged[Stdcall]<nint, nuint>)ComCall.Slot(blob, 4))(blob);
}
