/*
 * Exposes the Media Foundation entry points and COM methods the camera code calls as static
 * functions over raw pointers, along with the GUIDs it needs. Entry points come through DllImport.
 * Each interface method casts the function pointer in a fixed vtable slot, found by ComCall.Slot,
 * to an Stdcall signature and passes the object itself as the first argument. No method here
 * releases the pointers it is given or hands back; the caller owns those references. Only
 * GetString frees memory itself, and SubtypeName turns a subtype GUID back into readable text.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Interop;

/// <summary>
/// The Media Foundation calls the camera makes: the mfplat/mf/mfreadwrite entry points and the
/// IMFAttributes, IMFActivate, IMFMediaSource, IMFSourceReader, IMFSample, IMFMediaBuffer,
/// IMF2DBuffer2 and IAMCameraControl methods, through their vtables in the Windows SDK's slot
/// order. Each returns the HRESULT unless it says otherwise.
/// </summary>
internal static unsafe class MediaFoundation
{
    /// <summary>
    /// Interface ids for the IMF2DBuffer2 and IAMCameraControl methods below, which must be given a
    /// pointer of that interface, not the object it was queried from.
    /// </summary>
    public static readonly Guid IMF2DBuffer2 = new("33ae5ea6-4316-436f-8ddd-d73d22f829ec");
    public static readonly Guid IAMCameraControl = new("c6e13370-30ac-11d0-a18c-00a0c9118956");

    /// <summary>
    /// Media type attribute keys, read and written through the Get and Set methods below.
    /// </summary>
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");         // MF_MT_MAJOR_TYPE
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");           // MF_MT_SUBTYPE
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");         // MF_MT_FRAME_SIZE
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");         // MF_MT_FRAME_RATE
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");     // MF_MT_DEFAULT_STRIDE
    public static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");    // MFMediaType_Video
    /// <summary>
    /// Built by FourCC from their four-letter codes rather than written out like Rgb32.
    /// </summary>
    public static readonly Guid Nv12 = FourCC("NV12");
    public static readonly Guid I420 = FourCC("I420");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");             // MFVideoFormat_RGB32
    /// <summary>
    /// Device source attribute keys and the video capture source type value.
    /// </summary>
    public static readonly Guid DevSourceType = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
    public static readonly Guid DevSourceTypeVideoCapture = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    public static readonly Guid DevSourceSymbolicLink = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
    public static readonly Guid DevSourceFriendlyName = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
    public static readonly Guid ReaderEnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");        // MF_LOW_LATENCY
    public static readonly Guid SampleDeviceReferenceSystemTime = new("6523775a-ba2d-405f-b2c5-01ff88e2e8f6");

    /// <summary>The tail every FourCC-based subtype shares: {xxxxxxxx-0000-0010-8000-00AA00389B71}.</summary>
    private static readonly byte[] BaseTail = new Guid("00000000-0000-0010-8000-00aa00389b71").ToByteArray()[4..];

    /// <summary>
    /// Packs the four characters, first one lowest, into the GUID's first field and adds the shared
    /// tail: "NV12" gives 0x4E | 0x56 &lt;&lt; 8 | 0x31 &lt;&lt; 16 | 0x32 &lt;&lt; 24 =
    /// 0x3231564E. The code must have at least four characters, each below 0x100; a shorter string
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static Guid FourCC(string code) =>
        new(code[0] | code[1] << 8 | code[2] << 16 | code[3] << 24, 0, 0x10, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);

    /// <summary>A subtype by its FourCC ("NV12", "MJPG"), or by its D3D format name for the RGB ones; else the GUID.</summary>
    public static string SubtypeName(Guid subtype)
    {
        // ToByteArray stores the first field in bytes 0-3, so bytes 4 onward are compared with
        // BaseTail. A GUID that differs there is not a FourCC subtype and is shown whole in
        // braces.
        byte[] bytes = subtype.ToByteArray();
        if (!bytes.AsSpan(4).SequenceEqual(BaseTail)) return subtype.ToString("B");
        // The first field as a number; for Rgb32 above it is 0x16, that is 22, which the switch
        // names RGB32.
        uint code = BitConverter.ToUInt32(bytes, 0);
        switch (code)
        {
            case 20: return "RGB24";
            case 21: return "ARGB32";
            case 22: return "RGB32";
            case 23: return "RGB565";
            case 24: return "RGB555";
        }
        // Otherwise each byte becomes a character, lowest first, so 0x3231564E reads "NV12". Any
        // byte outside printable ASCII, 0x20 to 0x7E, sends back the braced GUID instead.
        Span<char> text = stackalloc char[4];
        for (int i = 0; i < 4; i++)
        {
            char c = (char)((code >> (8 * i)) & 0xFF);
            if (c < 0x20 || c > 0x7E) return subtype.ToString("B");
            text[i] = c;
        }
        // TrimEnd drops trailing spaces from a code padded out to four characters.
        return new string(text).TrimEnd();
    }

    // ------------------------------------------------------------- entry points

    [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFShutdown();
    [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateAttributes(nint* attributes, uint size);
    [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateMediaType(nint* type);
    [DllImport("mfreadwrite.dll", ExactSpelling = true)] public static extern int MFCreateSourceReaderFromMediaSource(nint source, nint attributes, nint* reader);
    /// <summary>
    /// MFEnumDeviceSources hands back a COM-allocated array of IMFActivate pointers and its count.
    /// The caller releases each pointer and frees the array, which CoTaskMemFree below is declared
    /// for.
    /// </summary>
    [DllImport("mf.dll", ExactSpelling = true)] public static extern int MFEnumDeviceSources(nint attributes, nint** devices, uint* count);
    [DllImport("mf.dll", ExactSpelling = true)] public static extern int MFCreateDeviceSource(nint attributes, nint* source);
    [DllImport("ole32.dll", ExactSpelling = true)] public static extern void CoTaskMemFree(nint* memory);

    // ------------------------------------------------------------- IMFAttributes (every MF object here is one)

    public static int GetUInt32(nint attributes, Guid key, uint* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)ComCall.Slot(attributes, 7))(attributes, &key, value);

    /// <summary>
    /// MF_MT_FRAME_SIZE and MF_MT_FRAME_RATE are 64-bit values with two 32-bit halves: width or
    /// numerator in the high half, height or denominator in the low.
    /// </summary>
    public static int GetUInt64(nint attributes, Guid key, ulong* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)ComCall.Slot(attributes, 8))(attributes, &key, value);

    public static int GetGuid(nint attributes, Guid key, Guid* value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)ComCall.Slot(attributes, 10))(attributes, &key, value);

    /// <summary>IMFAttributes.GetAllocatedString; null when the attribute is missing.</summary>
    public static string? GetString(nint attributes, Guid key)
    {
        char* text = null;
        uint length = 0;
        // Any failed HRESULT, not only a missing key, gives null. On success, text is a
        // COM-allocated buffer and length is the character count without its terminator.
        if (((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)ComCall.Slot(attributes, 13))(attributes, &key, &text, &length) < 0)
            return null;
        try
        {
            return new string(text, 0, (int)length);
        }
        finally
        {
            // This runs in finally, so the buffer is freed even if the copy throws.
            Marshal.FreeCoTaskMem((nint)text);
        }
    }

    public static int SetUInt32(nint attributes, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)ComCall.Slot(attributes, 21))(attributes, &key, value);

    public static int SetUInt64(nint attributes, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)ComCall.Slot(attributes, 22))(attributes, &key, value);

    public static int SetGuid(nint attributes, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)ComCall.Slot(attributes, 24))(attributes, &key, &value);

    public static int SetString(nint attributes, Guid key, string value)
    {
        // fixed pins the string for the call and points at its characters, which .NET keeps
        // null-terminated as the wide string the method reads.
        fixed (char* text = value)
            return ((delegate* unmanaged[Stdcall]<nint, Guid*, char*, int>)ComCall.Slot(attributes, 25))(attributes, &key, text);
    }

    // ------------------------------------------------------------- IMFActivate, IMFMediaSource

    public static int ActivateObject(nint activate, Guid iid, nint* result) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)ComCall.Slot(activate, 33))(activate, &iid, result);

    /// <summary>
    /// IMFMediaSource.Shutdown stops the source but leaves the reference, which the caller still
    /// releases.
    /// </summary>
    public static int ShutdownSource(nint source) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)ComCall.Slot(source, 12))(source);

    // ------------------------------------------------------------- IMFSourceReader

    public static int SetStreamSelection(nint reader, uint stream, bool selected) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, int, int>)ComCall.Slot(reader, 4))(reader, stream, selected ? 1 : 0);

    public static int GetNativeMediaType(nint reader, uint stream, uint index, nint* type) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, nint*, int>)ComCall.Slot(reader, 5))(reader, stream, index, type);

    public static int GetCurrentMediaType(nint reader, uint stream, nint* type) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)ComCall.Slot(reader, 6))(reader, stream, type);

    /// <summary>
    /// The reserved pointer before the type is passed as null.
    /// </summary>
    public static int SetCurrentMediaType(nint reader, uint stream, nint type) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint*, nint, int>)ComCall.Slot(reader, 7))(reader, stream, null, type);

    /// <summary>
    /// Control flags are 0, so the call waits for the next sample. On success, sample can still be
    /// 0 with only flags set, so callers check both.
    /// </summary>
    public static int ReadSample(nint reader, uint stream, uint* actualStream, uint* flags, long* timestamp, nint* sample) =>
        ((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)ComCall.Slot(reader, 9))(
            reader, stream, 0, actualStream, flags, timestamp, sample);

    // ------------------------------------------------------------- IMFSample, IMFMediaBuffer, IMF2DBuffer2

    public static int ConvertToContiguousBuffer(nint sample, nint* buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, nint*, int>)ComCall.Slot(sample, 41))(sample, buffer);

    /// <summary>
    /// Slots 3 and 4 follow IUnknown's three. Each successful Lock is paired with one Unlock, and
    /// data is valid only between them.
    /// </summary>
    public static int Lock(nint buffer, byte** data, uint* maxLength, uint* currentLength) =>
        ((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)ComCall.Slot(buffer, 3))(buffer, data, maxLength, currentLength);

    public static int Unlock(nint buffer) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)ComCall.Slot(buffer, 4))(buffer);

    /// <summary>IMF2DBuffer2.Lock2DSize for reading: the first scan line, its pitch, the buffer's start and length.</summary>
    public static int Lock2DSize(nint buffer2, byte** scanline0, int* pitch, byte** start, uint* length) =>
        ((delegate* unmanaged[Stdcall]<nint, int, byte**, int*, byte**, uint*, int>)ComCall.Slot(buffer2, 10))(
            buffer2, 1, scanline0, pitch, start, length); // MF2DBuffer_LockFlags_Read

    /// <summary>
    /// Pairs with a successful Lock2DSize.
    /// </summary>
    public static int Unlock2D(nint buffer2) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)ComCall.Slot(buffer2, 4))(buffer2);

    // ------------------------------------------------------------- IAMCameraControl

    public static int CameraControlGetRange(nint control, int property, int* min, int* max, int* step, int* @default, int* capabilities) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int*, int*, int*, int*, int*, int>)ComCall.Slot(control, 3))(
            control, property, min, max, step, @default, capabilities);

    /// <summary>
    /// value is expected within the min, max and step that CameraControlGetRange reports; flags
    /// select automatic or manual control.
    /// </summary>
    public static int CameraControlSet(nint control, int property, int value, int flags) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int, int, int>)ComCall.Slot(control, 4))(control, property, value, flags);

    public static int CameraControlGet(nint control, int property, int* value, int* flags) =>
        ((delegate* unmanaged[Stdcall]<nint, int, int*, int*, int>)ComCall.Slot(control, 5))(control, property, value, flags);
}
