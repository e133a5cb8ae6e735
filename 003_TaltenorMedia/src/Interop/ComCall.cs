using System.Runtime.InteropServices;

namespace Taltenor.Media.Interop;

/// <summary>
/// The few things every raw COM call here needs: a slot of an object's vtable, a reference
/// released or asked for, and a failed HRESULT turned into an exception.
/// </summary>
internal static unsafe class ComCall
{
    /// <summary>The function pointer in slot <paramref name="slot"/> of the object's vtable (0-2 are IUnknown's).</summary>
    internal static void* Slot(nint unknown, int slot) => (*(void***)unknown)[slot];

    /// <summary>Drops one reference; 0 is nothing to release.</summary>
    public static void Release(nint unknown)
    {
        // Marshal.Release on 0 would fault, so a never-obtained pointer can be passed here freely.
        if (unknown != 0) Marshal.Release(unknown);
    }

    /// <summary>The interface asked for, with a reference of its own, or 0 when the object has none.</summary>
    public static nint Query(nint unknown, Guid iid)
    {
        if (unknown == 0) return 0;
        // Any HRESULT of 0 or above, S_FALSE included, counts as success. A failure gives 0
        // instead of throwing.
        return Marshal.QueryInterface(unknown, in iid, out nint result) >= 0 ? result : 0;
    }

    /// <summary>The interface asked for; throws when the object has none.</summary>
    public static nint Require(nint unknown, Guid iid, string what)
    {
        nint result = Query(unknown, iid);
        if (result == 0)
            throw new InvalidCastException($"{what} does not offer the interface {iid}.");
        return result;
    }

    /// <summary>Throws a <see cref="COMException"/> carrying the HRESULT when it failed.</summary>
    public static void Check(int hr, string what)
    {
        // Only negative HRESULTs are failures. Positive success codes, such as
        // AUDCLNT_S_BUFFER_EMPTY, pass through without throwing.
        if (hr < 0)
            throw new COMException($"{what} failed (0x{hr:X8})", hr);
    }

    /// <summary>A native interface of a projected WinRT object, with a reference the caller releases.</summary>
    public static nint Native(object projected, Guid iid, string what)
    {
        // FromManaged hands back a reference owned here. It is dropped in the finally, while the
        // queried interface keeps its own, so the caller ends up holding exactly one reference.
        nint unknown = WinRT.MarshalInspectable<object>.FromManaged(projected);
        try
        {
            return Require(unknown, iid, what);
        }
        finally
        {
            Release(unknown);
        }
    }
}

/// <summary>Interface ids the rendering code asks objects for.</summary>
internal static class Iid
{
    public static readonly Guid IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    public static readonly Guid IDXGIAdapter = new("2411e7e1-12ac-4ccf-bd14-9798e8534dc0");
    public static readonly Guid ID3D11Device = new("db6f6ddb-ac77-4e88-8253-819df9bbf140");
    public static readonly Guid ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>Microsoft.UI.Composition's (the Windows App SDK's, not Windows.UI.Composition's).</summary>
    public static readonly Guid ICompositorInterop = new("FAB19398-6D19-4D8A-B752-8F096C396069");
    public static readonly Guid ICompositionDrawingSurfaceInterop = new("2D6355C2-AD57-4EAE-92E4-4C3EFF65D578");
}

/// <summary>Success codes of IAudioCaptureClient that are not plain S_OK.</summary>
internal enum AudioClientErrors
{
    /// <summary>AUDCLNT_S_BUFFER_EMPTY: no packet is waiting.</summary>
    BufferEmpty = 0x08890001,
}
