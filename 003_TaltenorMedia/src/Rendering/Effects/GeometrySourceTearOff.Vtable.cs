/*
 * Fills in IGeometrySource2DInterop's vtable and its GetGeometry entry, which builds the Direct2D
 * geometry on first use and keeps it on the tear-off.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering.Effects;

internal static partial class GeometrySourceTearOff
{
    /// <summary>IGeometrySource2DInterop's vtable: IUnknown, GetGeometry, TryGetGeometryUsingFactory.</summary>
    private static unsafe void** MakeVtbl()
    {
        // Five slots; each entry's position is its slot number.
        void** vtbl = (void**)NativeMemory.AllocZeroed((nuint)(5 * sizeof(void*)));
        vtbl[0] = (delegate* unmanaged[Stdcall]<TearOff*, Guid*, void**, int>)&QueryInterface;
        vtbl[1] = (delegate* unmanaged[Stdcall]<TearOff*, uint>)&AddRef;
        vtbl[2] = (delegate* unmanaged[Stdcall]<TearOff*, uint>)&Release;
        vtbl[3] = (delegate* unmanaged[Stdcall]<TearOff*, nint*, int>)&GetGeometry;
        vtbl[4] = (delegate* unmanaged[Stdcall]<TearOff*, nint, nint*, int>)&TryGetGeometryUsingFactory;
        return vtbl;
    }

    /// <summary>The geometry built with the shared factory, once, kept as the tear-off's own reference.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetGeometry(TearOff* self, nint* value)
    {
        // *value is zeroed first, so a failure leaves the caller with 0.
        if (value == null) return EPointer;
        *value = 0;
        try
        {
            // Built once and kept; later calls reuse it, even if the source changes afterwards.
            if (self->Geometry == 0)
                self->Geometry = D2DPaths.Build(D2DPaths.SharedFactory, Source(self));
            // The tear-off keeps its own reference and the caller receives a separate one to
            // release.
            Marshal.AddRef(self->Geometry);
            *value = self->Geometry;
            return SOk;
        }
        catch (Exception ex) { return ex.HResult < 0 ? ex.HResult : unchecked((int)0x80004005); }
    }
}
