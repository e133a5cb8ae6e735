/*
 * Builds a COM object by hand that presents a D2DEffect to native code as
 * IGraphicsEffectD2D1Interop. Each object is a native TearOff block holding the vtable pointer, a
 * reference count and a GC handle to the effect. All objects share one vtable, which is built
 * once. QueryInterface answers the interop IID itself and forwards any other IID to the effect's
 * WinRT projection. The other entries read EffectId, Properties, Sources and Animatable from the
 * effect on each call. An exception may not escape an UnmanagedCallersOnly method, so each entry
 * catches its exceptions and returns an HRESULT instead.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// Custom-interop COM tear-off exposing a <see cref="D2DEffect"/> as a real
/// <c>IGraphicsEffectD2D1Interop</c>, the way <see cref="GeometrySourceTearOff"/> exposes a
/// geometry source: the effect's CLSID, its properties in index order, its sources, and the
/// names of the animatable properties.
/// </summary>
internal static class D2D1InteropTearOff
{
    private const int SOk = 0;
    private const int ENoInterface = unchecked((int)0x80004002);
    private const int EPointer = unchecked((int)0x80004003);
    private const int EInvalidArg = unchecked((int)0x80070057);
    private const int EBoundsError = unchecked((int)0x8000000B);
    private const int MappingDirect = 1; // GRAPHICS_EFFECT_PROPERTY_MAPPING_DIRECT

    /// <summary>
    /// IID_IUnknown.
    /// </summary>
    private static readonly Guid IidUnknown = new("00000000-0000-0000-C000-000000000046");
    /// <summary>
    /// The interface GetProperty hands out each property value as.
    /// </summary>
    private static readonly Guid IidPropertyValue = new("4BD682DD-7554-40E9-9A9B-82654EDE7E62");
    /// <summary>
    /// Built when the type is first used and never freed, so every tear-off can point at it for the
    /// life of the process.
    /// </summary>
    private static readonly unsafe void** s_vtbl = MakeVtbl();

    /// <summary>
    /// Vtbl must stay the first field, because a COM caller finds the vtable by dereferencing the
    /// object pointer.
    /// </summary>
    private struct TearOff
    {
        public unsafe void** Vtbl;
        /// <summary>
        /// Starts at 1 in Create and is changed only through Interlocked.
        /// </summary>
        public int References;
        /// <summary>
        /// GCHandle.Alloc with no type makes a strong handle, so the effect stays alive until the
        /// last Release frees it.
        /// </summary>
        public nint Handle;  // GC handle → the D2DEffect
    }

    /// <summary>Allocates a zero-initialized tear-off; the caller owns the returned reference.</summary>
    public static unsafe nint Create(D2DEffect effect)
    {
        // The caller's single reference, the count of 1, is what a final Release gives back.
        var t = (TearOff*)NativeMemory.AllocZeroed((nuint)sizeof(TearOff));
        t->Vtbl = s_vtbl;
        t->References = 1;
        t->Handle = GCHandle.ToIntPtr(GCHandle.Alloc(effect));
        return (nint)t;
    }

    /// <summary>IUnknown, then GetEffectId, GetNamedPropertyMapping, GetPropertyCount, GetProperty, GetSource, GetSourceCount.</summary>
    private static unsafe void** MakeVtbl()
    {
        // Nine entries, and the position of each is its slot number, so the order must match the
        // interface exactly.
        void** vtbl = (void**)NativeMemory.AllocZeroed((nuint)(9 * sizeof(void*)));
        vtbl[0] = (delegate* unmanaged[Stdcall]<TearOff*, Guid*, void**, int>)&QueryInterface;
        vtbl[1] = (delegate* unmanaged[Stdcall]<TearOff*, uint>)&AddRef;
        vtbl[2] = (delegate* unmanaged[Stdcall]<TearOff*, uint>)&Release;
        vtbl[3] = (delegate* unmanaged[Stdcall]<TearOff*, Guid*, int>)&GetEffectId;
        vtbl[4] = (delegate* unmanaged[Stdcall]<TearOff*, char*, uint*, int*, int>)&GetNamedPropertyMapping;
        vtbl[5] = (delegate* unmanaged[Stdcall]<TearOff*, uint*, int>)&GetPropertyCount;
        vtbl[6] = (delegate* unmanaged[Stdcall]<TearOff*, uint, nint*, int>)&GetProperty;
        vtbl[7] = (delegate* unmanaged[Stdcall]<TearOff*, uint, nint*, int>)&GetSource;
        vtbl[8] = (delegate* unmanaged[Stdcall]<TearOff*, uint*, int>)&GetSourceCount;
        return vtbl;
    }

    /// <summary>
    /// Valid only while the tear-off has a reference, since Release frees the handle at zero.
    /// </summary>
    private static unsafe D2DEffect Effect(TearOff* self) =>
        (D2DEffect)GCHandle.FromIntPtr(self->Handle).Target!;

    /// <summary>
    /// A non-negative HResult would read as success, so it is replaced by E_FAIL (0x80004005); a
    /// HResult of 0 from the exception thus returns E_FAIL.
    /// </summary>
    private static int Fail(Exception ex) => ex.HResult < 0 ? ex.HResult : unchecked((int)0x80004005);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int QueryInterface(TearOff* self, Guid* iid, void** result)
    {
        // *result is set to null first, so every failure path leaves it null.
        if (result == null) return EPointer;
        *result = null;
        // The interop interface is answered by the tear-off itself, with one more reference for
        // the caller.
        if (*iid == D2DEffect.IidInterop)
        {
            Interlocked.Increment(ref self->References);
            *result = self;
            return SOk;
        }
        try
        {
            // The inspectable from FromManaged is released in the finally block; q holds its own
            // reference, which goes to the caller.
            nint managed = WinRT.MarshalInspectable<object>.FromManaged(Effect(self));
            try
            {
                nint q = ComCall.Query(managed, *iid == IidUnknown ? IidUnknown : *iid);
                // ComCall.Query gives 0 for an interface the projection does not support.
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
        // At zero the handle is freed first and then the block itself, so self must not be touched
        // afterwards. The return value is the new count.
        int r = Interlocked.Decrement(ref self->References);
        if (r == 0)
        {
            GCHandle.FromIntPtr(self->Handle).Free();
            NativeMemory.Free(self);
        }
        return (uint)r;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetEffectId(TearOff* self, Guid* id)
    {
        if (id == null) return EPointer;
        try { *id = Effect(self).EffectId; return SOk; }
        catch (Exception ex) { return Fail(ex); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetNamedPropertyMapping(TearOff* self, char* name, uint* index, int* mapping)
    {
        // No match, including an empty Animatable, returns E_INVALIDARG. A match writes the
        // property index with a direct mapping.
        if (name == null || index == null || mapping == null) return EPointer;
        try
        {
            foreach (var (key, value) in Effect(self).Animatable)
            {
                // Names are compared ignoring case, so "Blur" matches a key of "blur"; the first
                // matching key wins.
                if (!string.Equals(key, new string(name), StringComparison.OrdinalIgnoreCase)) continue;
                *index = value;
                *mapping = MappingDirect;
                return SOk;
            }
            return EInvalidArg;
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetPropertyCount(TearOff* self, uint* count)
    {
        if (count == null) return EPointer;
        try { *count = (uint)Effect(self).Properties.Length; return SOk; }
        catch (Exception ex) { return Fail(ex); }
    }

    /// <summary>The property as an <c>IPropertyValue</c>: the boxed value marshalled as WinRT boxes it.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetProperty(TearOff* self, uint index, nint* value)
    {
        // *value is zeroed first, so an error leaves the caller with 0 and not a stale pointer.
        if (value == null) return EPointer;
        *value = 0;
        try
        {
            object[] properties = Effect(self).Properties;
            // index is unsigned and so never negative. With 3 properties, an index of 3 returns
            // E_BOUNDS.
            if (index >= properties.Length) return EBoundsError;
            // Boxes the value the way WinRT does; the pointer Require gives back for
            // IPropertyValue goes to the caller, and the boxed inspectable is released either way.
            nint boxed = WinRT.MarshalInspectable<object>.FromManaged(properties[index]);
            try
            {
                *value = ComCall.Require(boxed, IidPropertyValue, "effect property");
                return SOk;
            }
            finally { ComCall.Release(boxed); }
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetSource(TearOff* self, uint index, nint* source)
    {
        // Same rules as GetProperty: output zeroed, E_BOUNDS past the end.
        if (source == null) return EPointer;
        *source = 0;
        try
        {
            var sources = Effect(self).Sources;
            if (index >= sources.Length) return EBoundsError;
            *source = WinRT.MarshalInterface<Windows.Graphics.Effects.IGraphicsEffectSource>.FromManaged(sources[index]);
            return SOk;
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe int GetSourceCount(TearOff* self, uint* count)
    {
        if (count == null) return EPointer;
        try { *count = (uint)Effect(self).Sources.Length; return SOk; }
        catch (Exception ex) { return Fail(ex); }
    }
}
