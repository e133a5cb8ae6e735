/*
 * Two helpers over a source reader's IMFSourceReaderEx: one sets the camera's native mode on the
 * first video stream, and the other lists the transforms the reader has inserted on that stream.
 * Each queries the extended interface, which comes with its own reference, and releases it in
 * finally, so the reader's own reference is untouched. When the reader lacks the interface, one
 * returns E_NOINTERFACE and the other a fixed phrase.
 */
using Taltenor.Media.Interop;

namespace Taltenor.Media.Camera;

public sealed partial class CameraCapture {
    /// IMFSourceReaderEx.SetNativeMediaType on the first video stream: the camera's own mode, chosen before any conversion.
    private static unsafe int SetNativeMediaType(nint reader, nint type) {
        var readerEx = ComCall.Query(reader, IidSourceReaderEx);
        if (readerEx == 0) {
            return unchecked((int)0x80004002); // E_NOINTERFACE
        }

        try {
            uint streamFlags = 0;
            // The stream flags the call writes back are discarded; only the HRESULT is returned.
            return ((delegate* unmanaged[Stdcall]<nint, uint, nint, uint*, int>)ComCall.Slot(readerEx, 13))(readerEx, FirstVideoStream, type, &streamFlags);
        } finally {
            ComCall.Release(readerEx);
        }
    }

    /// The transforms the reader put between the camera and the output, decoders and processors by their friendly names,
    /// in order (IMFSourceReaderEx.GetTransformForStream, IMFTransform.GetAttributes).
    private static unsafe string Transforms(nint reader) {
        var readerEx = ComCall.Query(reader, IidSourceReaderEx);
        if (readerEx == 0) {
            return "an unknown chain";
        }

        var names = new List<string>();
        try {
            // There is no upper bound: the index climbs until the call fails, and that failure
            // ends the list past its last transform.
            for (uint i = 0; ; i++) {
                Guid category = default;
                nint transform = 0;
                if (((delegate* unmanaged[Stdcall]<nint, uint, uint, Guid*, nint*, int>)ComCall.Slot(readerEx, 16))(readerEx, FirstVideoStream, i, &category, &transform) < 0) {
                    break;
                }

                nint attributes = 0;
                try {
                    string? name = null;
                    if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)ComCall.Slot(transform, 8))(transform, &attributes) >= 0 && attributes != 0) {
                        name = MediaFoundation.GetString(attributes, FriendlyName);
                    }

                    // Any category other than the two known ones is shown as a plain transform.
                    var kind = category == DecoderCategory ? "decoder" : category == ProcessorCategory ? "processor" : "transform";
                    names.Add($"{kind} {name ?? "unnamed"}");
                } finally {
                    ComCall.Release(attributes);
                    ComCall.Release(transform);
                }
            }
        } finally {
            ComCall.Release(readerEx);
        }

        return names.Count == 0 ? "no transforms" : string.Join(", ", names);
    }
}
