/*
 * Builds a COM object by hand in native memory whose first field points to a static vtable.
 * Through it, native code can call QueryInterface, AddRef, Release and TryGetGeometryUsingFactory
 * on a D2DGeometrySource. The object holds a GC handle that keeps the source alive until the last
 * Release frees the handle and the memory. Queries for the interop IID return the object itself.
 * Any other IID is forwarded to the WinRT-marshaled form of the source.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Custom-interop COM tear-off exposing a <see cref="D2DGeometrySource"/> as a real
/// <c>IGeometrySource2DInterop</c> the system can query from a <see cref="Microsoft.UI.Composition.CompositionPath"/>.
/// Pure vtable, no WinMD-projected interface. <c>TryGetGeometryUsingFactory</c> builds the
/// geometry with the factory handed in.
/// </summary>
internal static partial class GeometrySourceTearOff
{
    private const int SOk = 0;
    private const int ENoInterface = unchecked((int)0x80004002);
    private const int EPointer = unchecked((int)0x80004003);

    private static readonly Guid IidUnknown = new("00000000-0000-0000-C000-000000000046");
    private static readonly unsafe void** s_vtbl = MakeVtbl();

    private struct TearOff
    {
        public unsafe void** Vtbl;
        public int References;
        public nint Handle;  // GC handle → the D2DGeometrySource
        public nint Geometry; // the tear-off's own ref (released with it)
    }

    /// <summary>Allocates a zero-initialized tear-off; the caller owns the returned reference.</summary>
    public static unsafe nint Create(D2DGeometrySource source)
    {
        var t = (TearOff*)NativeMemory.AllocZeroed((nuint)sizeof(TearOff));
        t->Vtbl = s_vtbl;
        t->References = 1;
        // The GC handle roots the source while native code holds the tear-off, and Source()
        // resolves the handle back to the source on each call.
        t->Handle = GCHandle.ToIntPtr(GCHandle.Alloc(source));
        return (nint)t;
    }

    private static unsafe D2DGeometrySource Source(TearOff* self) =>
        (D2DGeometrySource)GCHandle.FromIntPtr(self->Handle).Target!;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int QueryInterface(TearOff* self, Guid* iid, void** result)
    {
        // *result is cleared before any matching, so every failure path leaves the caller with
        // null.
        if (result == null) return EPointer;
        *result = null;
        if (*iid == D2DGeometrySource.IidInterop)
        {
            // Handing out the same pointer requires a new reference, because the caller will
            // release what it receives.
            Interlocked.Increment(ref self->References);
            *result = self;
            return SOk;
        }
        try
        {
            nint managed = WinRT.MarshalInspectable<object>.FromManaged(Source(self), true);
            try
            {
                // The marshaled reference is released in finally whether or not the query
                // succeeds. Only the queried pointer reaches the caller.
                nint q = ComCall.Query(managed, *iid == IidUnknown ? IidUnknown : *iid);
                if (q == 0) return ENoInterface;
                *(nint*)result = q;
                return SOk;
            }
            finally { Marshal.Release(managed); }
        }
        catch (Exception ex) { return ex.HResult < 0 ? ex.HResult : ENoInterface; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe uint AddRef(TearOff* self) => (uint)Interlocked.Increment(ref self->References);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe uint Release(TearOff* self)
    {
        // When the count reaches zero, the Geometry reference, the GC handle and the block itself
        // are released. Nothing reads self after NativeMemory.Free.
        int r = Interlocked.Decrement(ref self->References);
        if (r == 0)
        {
            ComCall.Release(self->Geometry);
            GCHandle.FromIntPtr(self->Handle).Free();
            NativeMemory.Free(self);
        }
        return (uint)r;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int TryGetGeometryUsingFactory(TearOff* self, nint factory, nint* value)
    {
        // Exceptions cannot cross this unmanaged entry point, so the catch turns them into
        // HRESULTs. A negative HResult passes through, and any other value becomes the fixed
        // fallback code.
        if (value == null) return EPointer;
        *value = 0;
        if (factory == 0) return EPointer;
        try
        {
            *value = D2DPaths.Build(factory, Source(self)); // the caller's factory
            return SOk;
        }
        catch (Exception ex) { return ex.HResult < 0 ? ex.HResult : unchecked((int)0x80004005); }
    }
}
