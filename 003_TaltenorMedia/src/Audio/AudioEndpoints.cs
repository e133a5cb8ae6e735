/*
 * Lists the system's active audio capture and render endpoints and raises change events when
 * devices are attached, detached, change state or change default. One instance is created lazily
 * and shared; its constructor creates an MMDevice enumerator on an MTA and registers a native
 * notification object that points back to it through a GCHandle. Listing, default lookup and
 * opening all go through that enumerator. Each native callback turns its arguments into managed
 * values and queues the Changed and DevicesChanged events on the thread pool, so handlers never
 * run on the notification thread.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Audio;

/// <summary>
/// An active input or output endpoint. <c>RawSupported</c> reports whether
/// the endpoint supports raw (unprocessed) audio.
/// </summary>
public sealed record AudioEndpoint(string Id, string Name, bool IsDefault, bool RawSupported);

/// <summary>
/// Shared endpoint roster and live device notifications. Device changes
/// (attach, detach, state, default) arrive on an MMDevice notification
/// thread and are delivered as plain events on the thread pool; callers
/// re-list and reopen streams on change.
/// </summary>
public sealed partial class AudioEndpoints
{
    /// <summary>
    /// ExecutionAndPublication makes concurrent first reads of Shared build one instance, so
    /// notifications are registered once.
    /// </summary>
    static readonly Lazy<AudioEndpoints> s_shared =
        new(() => new AudioEndpoints(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Kept for the object's lifetime; List, DefaultId and Open all query devices through it.
    /// </summary>
    readonly nint _enumerator;
    readonly nint _client;

    /// <summary>
    /// Creation runs through OnMta so the COM objects are made on an MTA thread even when Shared is
    /// first touched from an STA thread.
    /// </summary>
    AudioEndpoints()
    {
        (nint enumerator, nint client) = OnMta(() =>
        {
            nint created = Wasapi.CreateEnumerator();
            nint callback = NotificationClient.Create(this);
            Wasapi.RegisterNotifications(created, callback);
            return (created, callback);
        });
        _enumerator = enumerator;
        _client = client;
    }

    public static AudioEndpoints Shared =>
        s_shared.Value;

    public event Action<AudioEndpointChange, DataFlow?, string?>? Changed;

    public event Action? DevicesChanged;

    public IReadOnlyList<AudioEndpoint> Inputs() =>
        List(DataFlow.Capture);

    public IReadOnlyList<AudioEndpoint> Outputs() =>
        List(DataFlow.Render);

    /// <summary>
    /// Returns the id of the Console-role default endpoint for the flow, or null when Windows
    /// reports none.
    /// </summary>
    internal string? DefaultId(DataFlow flow) =>
        OnMta(() =>
        {
            nint device = Wasapi.DefaultEndpoint(_enumerator, flow, DeviceRole.Console);
            if (device == 0)
                return null;
            try
            {
                return Wasapi.Id(device);
            }
            finally
            {
                // The endpoint reference is only needed to read its id, so it is released before
                // returning.
                ComCall.Release(device);
            }
        });

    /// <summary>
    /// Returns a device reference the caller must release, or 0. It enters the MTA on the calling
    /// thread rather than hopping, so it is meant for threads that can join the MTA, such as a
    /// stream thread.
    /// </summary>
    internal nint Open(DataFlow flow, string? id)
    {
        Wasapi.EnterMta();
        if (id == null)
            return Wasapi.DefaultEndpoint(_enumerator, flow, DeviceRole.Console);

        nint device = Wasapi.Device(_enumerator, id);
        if (device == 0)
            return 0;
        // A device found by id may be unplugged or disabled; only state 1 (active) is handed back,
        // and any other state releases the reference and reports 0.
        if (Wasapi.State(device) != 1u)
        {
            ComCall.Release(device);
            return 0;
        }
        return device;
    }

    /// <summary>
    /// Falls back to the id when the endpoint has no friendly name.
    /// </summary>
    internal static string Name(nint device, string id) =>
        Wasapi.StringProperty(device, Wasapi.FriendlyName) ?? id;

    IReadOnlyList<AudioEndpoint> List(DataFlow flow) =>
        OnMta<IReadOnlyList<AudioEndpoint>>(() =>
        {
            // Read before the loop so each endpoint's IsDefault is a string comparison; ids are
            // compared ignoring case.
            string? defaultId = DefaultId(flow);
            // The state mask 1 limits the collection to active endpoints.
            nint collection = Wasapi.EnumEndpoints(_enumerator, flow, 1u);
            try
            {
                uint count = Wasapi.Count(collection);
                var endpoints = new List<AudioEndpoint>((int)count);
                for (uint i = 0; i < count; i++)
                {
                    nint device = Wasapi.Item(collection, i);
                    try
                    {
                        string id = Wasapi.Id(device);
                        // An endpoint that does not report raw support counts as not supporting
                        // it.
                        endpoints.Add(new AudioEndpoint(id, Name(device, id),
                            string.Equals(id, defaultId, StringComparison.OrdinalIgnoreCase),
                            Wasapi.BoolProperty(device, Wasapi.RawProcessingSupported).GetValueOrDefault()));
                    }
                    finally
                    {
                        ComCall.Release(device);
                    }
                }
                return endpoints;
            }
            finally
            {
                ComCall.Release(collection);
            }
        });

    /// <summary>
    /// Runs work where COM calls may use the MTA. On a non-STA thread it enters the MTA in place;
    /// on an STA thread it runs on a pool task and blocks until the result or exception comes back.
    /// </summary>
    internal static T OnMta<T>(Func<T> work)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            Wasapi.EnterMta();
            return work();
        }
        return Task.Run(() =>
        {
            Wasapi.EnterMta();
            return work();
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Handlers run on a pool thread, so the native callback returns at once. Changed fires before
    /// DevicesChanged, and an exception from either handler is discarded rather than reaching the
    /// pool.
    /// </summary>
    void Raise(AudioEndpointChange change, DataFlow? flow, string? id) =>
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            try
            {
                Changed?.Invoke(change, flow, id);
                DevicesChanged?.Invoke();
            }
            catch
            {
            }
        }, null);

    static partial class NotificationClient
    {
        const int E_NOINTERFACE = unchecked((int)0x80004002);

        static readonly unsafe nint* s_vtable = CreateVtable();

        /// <summary>
        /// A hand-built COM object: the vtable pointer must be the first field, followed by the
        /// GCHandle to the owner and the reference count.
        /// </summary>
        unsafe struct Native
        {
            public nint* Vtable;
            public nint Owner;
            public int References;
        }

        /// <summary>
        /// Zeroed native memory starts at one reference, the one the owner keeps in _client. The
        /// GCHandle keeps the owner alive while native code holds this pointer.
        /// </summary>
        public static unsafe nint Create(AudioEndpoints owner)
        {
            Native* native = (Native*)NativeMemory.AllocZeroed((nuint)sizeof(Native));
            native->Vtable = s_vtable;
            native->Owner = GCHandle.ToIntPtr(GCHandle.Alloc(owner));
            native->References = 1;
            return (nint)native;
        }

        /// <summary>
        /// Yields null when the handle is 0 or its target is no longer this type, and each callback
        /// then does nothing.
        /// </summary>
        static unsafe AudioEndpoints? Owner(Native* self) =>
            self->Owner != 0 ? GCHandle.FromIntPtr(self->Owner).Target as AudioEndpoints : null;

        static unsafe string? Text(char* id) =>
            id != null ? new string(id) : null;

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int QueryInterface(Native* self, Guid* iid, nint* result)
        {
            // Only IUnknown and IMMNotificationClient are answered; any other interface gets a
            // null result and E_NOINTERFACE.
            if (*iid == Wasapi.IidUnknown || *iid == Wasapi.IidMMNotificationClient)
            {
                Interlocked.Increment(ref self->References);
                *result = (nint)self;
                return 0;
            }
            *result = 0;
            return E_NOINTERFACE;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe uint AddRef(Native* self) =>
            (uint)Interlocked.Increment(ref self->References);

        /// <summary>
        /// The reported count never goes below 1, and nothing here frees the block or its handle.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe uint Release(Native* self) =>
            (uint)Math.Max(1, Interlocked.Decrement(ref self->References));

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int OnDeviceStateChanged(Native* self, char* id, uint state)
        {
            Owner(self)?.Raise(AudioEndpointChange.StateChanged, null, Text(id));
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int OnDeviceAdded(Native* self, char* id)
        {
            Owner(self)?.Raise(AudioEndpointChange.Added, null, Text(id));
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int OnDeviceRemoved(Native* self, char* id)
        {
            Owner(self)?.Raise(AudioEndpointChange.Removed, null, Text(id));
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int OnDefaultDeviceChanged(Native* self, int flow, int role, char* id)
        {
            // Windows announces a default change once per role; keeping only Console gives one
            // event per change, carrying the flow from the callback.
            if (role == (int)DeviceRole.Console)
                Owner(self)?.Raise(AudioEndpointChange.DefaultChanged, (DataFlow)flow, Text(id));
            return 0;
        }

        /// <summary>
        /// Property changes are acknowledged and produce no event.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        static unsafe int OnPropertyValueChanged(Native* self, char* id, PropertyKey key) =>
            0;
    }
}
