/*
 * Fills a zeroed native block of eight pointer-sized slots with stdcall function pointers to this
 * class's static callbacks, so native code calling through the table lands directly in managed
 * methods.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Audio;

public sealed partial class AudioEndpoints
{
    static partial class NotificationClient
    {
        /// <summary>IMMNotificationClient's vtable: IUnknown, then the five notifications in the SDK's order.</summary>
        static unsafe nint* CreateVtable()
        {
            // Memory from NativeMemory is not moved or collected by the GC, so the pointer stays
            // valid for native callers until it is explicitly freed.
            nint* vtable = (nint*)NativeMemory.AllocZeroed((nuint)(8 * sizeof(nint)));
            // Native callers reach each method by slot index, so this order is the contract and
            // swapping two lines would route a call to the wrong method.
            vtable[0] = (nint)(delegate* unmanaged[Stdcall]<Native*, Guid*, nint*, int>)&QueryInterface;
            vtable[1] = (nint)(delegate* unmanaged[Stdcall]<Native*, uint>)&AddRef;
            vtable[2] = (nint)(delegate* unmanaged[Stdcall]<Native*, uint>)&Release;
            vtable[3] = (nint)(delegate* unmanaged[Stdcall]<Native*, char*, uint, int>)&OnDeviceStateChanged;
            vtable[4] = (nint)(delegate* unmanaged[Stdcall]<Native*, char*, int>)&OnDeviceAdded;
            vtable[5] = (nint)(delegate* unmanaged[Stdcall]<Native*, char*, int>)&OnDeviceRemoved;
            vtable[6] = (nint)(delegate* unmanaged[Stdcall]<Native*, int, int, char*, int>)&OnDefaultDeviceChanged;
            vtable[7] = (nint)(delegate* unmanaged[Stdcall]<Native*, char*, PropertyKey, int>)&OnPropertyValueChanged;
            return vtable;
        }
    }
}
