using System.Reflection;
using System.Runtime.CompilerServices;
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;

namespace Taltenor.LiveKit;

/// <summary>
/// Creates a video source marked as a screencast through the SDK's own FFI
/// requests, falling back to a plain source when the binding's private
/// fields are not as expected.
/// </summary>
internal static class ScreencastSource
{
    /// <summary>
    /// Whether the private VideoSource fields this path sets exist with the
    /// expected types.
    /// </summary>
    internal static bool IsAvailable =>
        Width?.FieldType == typeof(int)
        && Height?.FieldType == typeof(int)
        && Handle?.FieldType == typeof(FfiHandle);

    /// <summary>
    /// Looked up once by name; each is null if the field does not exist.
    /// </summary>
    private static readonly FieldInfo? Width = typeof(VideoSource).GetField("_width", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? Height = typeof(VideoSource).GetField("_height", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? Handle = typeof(VideoSource).GetField("_handle", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Marked is false when the plain, unmarked source was returned.
    /// </summary>
    public static (VideoSource Source, bool Marked) Create(int width, int height, Action<string> log)
    {
        // No marker available: publish exactly as a camera does rather than
        // guessing at the binding's internals.
        if (!IsAvailable)
        {
            log("screen share source: the binding's VideoSource fields changed; sharing as a camera-like source (is_screencast not set)");
            return (new VideoSource(width, height), false);
        }

        var request = new FfiRequest
        {
            NewVideoSource = new NewVideoSourceRequest
            {
                Type = VideoSourceType.VideoSourceNative,
                Resolution = new VideoSourceResolution { Width = (uint)width, Height = (uint)height },
                IsScreencast = true
            }
        };

        var response = FfiClient.Instance.SendRequest(request);
        // Wraps the native handle id from the response in the handle type the binding keeps in
        // _handle.
        var handle = FfiHandle.FromId(response.NewVideoSource.Source.Handle.Id);

        // No public constructor sets the marker, so the source is created
        // without running one and its three fields are set directly.
        var source = (VideoSource)RuntimeHelpers.GetUninitializedObject(typeof(VideoSource));
        // IsAvailable has already confirmed all three fields exist.
        Width!.SetValue(source, width);
        Height!.SetValue(source, height);
        Handle!.SetValue(source, handle);

        return (source, true);
    }
}
