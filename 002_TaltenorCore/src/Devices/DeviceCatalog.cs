namespace Taltenor.Core.Devices;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Taltenor.Core.Observation;

/// <summary>
/// A capture (microphone), playback (speaker) or camera the machine offers right now.
/// <paramref name="Id"/> identifies the device; <paramref name="Name"/> is what the user sees.
/// </summary>
public sealed record DeviceOption(
    string Id,
    string Name,
    bool IsSystemDefault);

/// <summary>
/// The microphones, speakers and cameras this machine offers now, observable, so the card
/// shows what is plugged in and re-renders when that changes.
///
/// Thread: refreshed on the synchronization context it was constructed on, when there was one.
/// Lifetime: dispose it to stop listening for device changes.
/// </summary>
public sealed class DeviceCatalog : ObservableObject, IDisposable
{
    /// <summary>How two lists of devices compare for the "did the list change" check.</summary>
    private static readonly IEqualityComparer<IReadOnlyList<DeviceOption>> ListComparer =
        new SequenceComparer();

    private readonly IDeviceQuery _query;
    private readonly SynchronizationContext? _ui;
    private IReadOnlyList<DeviceOption> _microphones = [];
    private IReadOnlyList<DeviceOption> _speakers = [];
    private IReadOnlyList<DeviceOption> _cameras = [];

    public DeviceCatalog(IDeviceQuery query)
    {
        _query = query;
        // This is captured before the first Refresh and the subscription. A catalog built on a UI
        // thread therefore has every later signal-driven refresh posted back to that thread.
        _ui = SynchronizationContext.Current;
        // The lists are filled before subscribing, so no change signal can trigger a refresh ahead
        // of the first read.
        Refresh();
        _query.DevicesChanged += OnDevicesChanged;
    }

    /// <summary>The capture devices.</summary>
    public IReadOnlyList<DeviceOption> Microphones
    {
        get => _microphones;
        private set => SetProperty(ref _microphones, value, ListComparer);
    }

    /// <summary>The playback devices.</summary>
    public IReadOnlyList<DeviceOption> Speakers
    {
        get => _speakers;
        private set => SetProperty(ref _speakers, value, ListComparer);
    }

    /// <summary>
    /// The video cameras, with no entry marked default.
    /// </summary>
    public IReadOnlyList<DeviceOption> Cameras
    {
        get => _cameras;
        private set => SetProperty(ref _cameras, value, ListComparer);
    }

    /// <summary>
    /// Re-read all three lists. Also runs off the OS's device-change signal, and anything
    /// watching <see cref="Microphones"/> etc. is told of the changes.
    /// </summary>
    public void Refresh()
    {
        Microphones = _query.InputDevices();
        Speakers = _query.OutputDevices();
        // Each refresh builds a new list, but the comparer is structural. Unchanged cameras
        // therefore raise no change notification.
        Cameras = [.. System.Linq.Enumerable.Select(_query.Cameras(), (camera) => camera with
        {
            IsSystemDefault = false,
        })];
    }

    /// <summary>
    /// The ids of the devices of <paramref name="kind"/> this catalog currently lists.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="kind"/> is not one of the three defined kinds.
    /// </exception>
    public IReadOnlyList<string> Ids(DeviceKind kind) => kind switch
    {
        DeviceKind.Microphone => [.. System.Linq.Enumerable.Select(_microphones, (option) => option.Id)],
        DeviceKind.Speaker => [.. System.Linq.Enumerable.Select(_speakers, (option) => option.Id)],
        DeviceKind.Camera => [.. System.Linq.Enumerable.Select(_cameras, (option) => option.Id)],
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// The camera the device query lists now under <paramref name="id"/>, or
    /// <see langword="null"/> when the id is null or not listed.
    /// </summary>
    public DeviceOption? Camera(string? id)
    {
        if (id is null) return null;
        // This asks the query live, not the cached Cameras list. It can find a camera the catalog
        // does not list yet, and IsSystemDefault is whatever the query reports, not cleared.
        return System.Linq.Enumerable.FirstOrDefault(_query.Cameras(), (camera) => camera.Id == id);
    }

    public void Dispose()
    {
        _query.DevicesChanged -= OnDevicesChanged;
    }

    /// <summary>
    /// Refreshes on the synchronization context captured at construction, or in place when
    /// there was none.
    /// </summary>
    private void OnDevicesChanged()
    {
        if (_ui is null)
        {
            Refresh();
        }
        else
        {
            // Post queues the refresh and returns at once, so the lists update later, on the
            // captured context.
            _ui.Post(_ => Refresh(), null);
        }
    }

    /// <summary>
    /// The observable-property setter, typed for a list field: it writes and announces
    /// only when the comparer finds a difference, so an unchanged refresh does not
    /// re-render anything.
    /// </summary>
    private bool SetProperty(
        ref IReadOnlyList<DeviceOption> field,
        IReadOnlyList<DeviceOption> value,
        IEqualityComparer<IReadOnlyList<DeviceOption>> comparer,
        [CallerMemberName] string? propertyName = null)
    {
        if (comparer.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Two device lists are the same when they have the same options in the same order —
    /// the record's structural equality does the per-option comparison.
    /// </summary>
    private sealed class SequenceComparer : IEqualityComparer<IReadOnlyList<DeviceOption>>
    {
        /// <summary>
        /// Two nulls, or the same instance, are equal; exactly one null is unequal.
        /// </summary>
        public bool Equals(IReadOnlyList<DeviceOption>? x, IReadOnlyList<DeviceOption>? y) =>
            ReferenceEquals(x, y)
            || (x is not null && y is not null && System.Linq.Enumerable.SequenceEqual(x, y));

        /// <summary>
        /// Equal sequences always have equal counts, so this hash agrees with Equals. Lists of the
        /// same length simply collide.
        /// </summary>
        public int GetHashCode(IReadOnlyList<DeviceOption> obj) => obj.Count;
    }
}
