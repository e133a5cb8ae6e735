// Stands in for LiveKit's SDK and server: the bridge to the native core (LiveKit.Rtc.Internal).
// Here the "native" side is this process: handles index objects in a table, requests are
// served directly and events are raised to every listener.
using System.Collections.Concurrent;
using LiveKit.Proto;

namespace LiveKit.Rtc.Internal;

public sealed class FfiClient
{
    private readonly ConcurrentDictionary<ulong, object> _owned = new();
    private long _nextId;

    public static FfiClient Instance { get; } = new();

    /// <summary>Connect results and room events, as the native core reports them.</summary>
    public event EventHandler<FfiEvent>? EventReceived;

    public FfiResponse SendRequest(FfiRequest request)
    {
        if (request.NewVideoSource is { } video)
        {
            var state = new VideoSourceState(
                (int)(video.Resolution?.Width ?? 0), (int)(video.Resolution?.Height ?? 0), video.IsScreencast);
            return new FfiResponse
            {
                NewVideoSource = new NewVideoSourceResponse
                {
                    Source = new OwnedVideoSource { Handle = new FfiOwnedHandle { Id = Own(state) } },
                },
            };
        }
        throw new NotSupportedException("This request is not served.");
    }

    internal ulong Own(object value)
    {
        var id = (ulong)Interlocked.Increment(ref _nextId);
        _owned[id] = value;
        return id;
    }

    internal T? Owned<T>(ulong id) where T : class =>
        _owned.TryGetValue(id, out var value) ? value as T : null;

    internal void Drop(ulong id) => _owned.TryRemove(id, out _);

    internal void Raise(FfiEvent ffiEvent)
    {
        try { EventReceived?.Invoke(this, ffiEvent); }
        catch { /* a listener's failure is its own */ }
    }
}

/// <summary>An object owned by the native core, known by its id.</summary>
public sealed class FfiHandle : IDisposable
{
    private FfiHandle(ulong id) => Id = id;

    public ulong Id { get; }

    public static FfiHandle FromId(ulong id) => new(id);

    public void Dispose() => FfiClient.Instance.Drop(Id);
}

/// <summary>What a video source handle stands for: its size, whether it shows a screen, and the
/// tracks its frames go to.</summary>
internal sealed class VideoSourceState(int width, int height, bool isScreencast)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public bool IsScreencast { get; } = isScreencast;
    public FrameFanout Frames { get; } = new();
}
