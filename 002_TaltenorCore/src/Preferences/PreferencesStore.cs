namespace Taltenor.Core.Preferences;

using System.Runtime.CompilerServices;
using Taltenor.Core.App;
using Taltenor.Core.Observation;

/// <summary>
/// User preferences. Edits show at once: the value changes before the server has answered, and
/// only the newest edit may overwrite it with what the server sent back, so a slow answer never
/// brings back an old value over a newer one.
/// </summary>
public sealed class PreferencesStore : ObservableObject
{
    public static readonly WindowsWords LoadFailed = new("windowsApp.preferences.loadFailed", "Could not load your preferences.");
    public static readonly WindowsWords SaveFailed = new("windowsApp.preferences.saveFailed", "Could not save that.");

    private readonly IPreferencesTransport _api;
    private readonly TimeProvider _time;
    private readonly Localization? _localization;

    // `_generation` counts the edits; only the newest edit may write the server's answer back,
    // so a slow answer can never erase a value the user has already changed to something newer.
    private int _generation;
    private CancellationTokenSource? _inFlight;
    private Preferences _preferences = new();
    private bool _isLoaded;
    private string? _lastError;

    public PreferencesStore(IPreferencesTransport api, TimeProvider? time = null, Localization? localization = null)
    {
        _api = api;
        _time = time ?? TimeProvider.System;
        _localization = localization;
    }

    public Preferences Preferences
    {
        get => _preferences;
        private set => SetProperty(ref _preferences, value);
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        private set => SetProperty(ref _isLoaded, value);
    }

    public string? LastError
    {
        get => _lastError;
        private set => SetProperty(ref _lastError, value);
    }

    /// <summary>
    /// Reads the preferences, then corrects the time zone to this device's IANA zone.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Taken before the read. Any edit made while the GET is out bumps the generation, and the
        // loaded record is then dropped in favour of that edit.
        var issuedAt = _generation;
        try
        {
            var loaded = await _api.GetAsync(cancellationToken);
            if (issuedAt == _generation)
            {
                Preferences = loaded;
            }
            // Set even when the read was discarded: the store still counts as loaded.
            IsLoaded = true;
            LastError = null;
            // An edit made while this read was out wins; the zone is corrected only on the record read.
            if (issuedAt != _generation)
            {
                return;
            }
        }
        catch (Exception failure)
        {
            LastError = _api.ServerMessage(failure) ?? LoadFailed.Text(_localization);
            return;
        }

        // The correction goes through UpdateAsync, so it shows at once, is PATCHed, and counts as
        // a generation like any user edit.
        var zone = IanaZone(_time.LocalTimeZone);
        if (Preferences.TimeZone != zone)
        {
            await UpdateAsync(p => p with { TimeZone = zone }, cancellationToken);
        }
    }

    /// <summary>
    /// Changes some settings and saves them. The value changes at once; the server's answer lands
    /// only if nothing was changed again while it was in flight.
    /// </summary>
    public async Task UpdateAsync(Func<Preferences, Preferences> change,
        CancellationToken cancellationToken = default)
    {
        var previous = Preferences;
        var changed = change(previous);
        // An edit that leaves the value equal sends nothing and does not advance the generation.
        if (changed == previous)
        {
            return;
        }

        Preferences = changed;
        // Bumped before the first await, so an earlier call resuming later already sees it is no
        // longer the newest.
        var generation = ++_generation;
        LastError = null;

        // Supersede the last PATCH — two at once can land in either order.
        var flight = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The new source is installed before the old one is cancelled. The cancelled call then
        // finds a newer generation and returns without rolling back.
        var superseded = _inFlight;
        _inFlight = flight;
        superseded?.Cancel();
        try
        {
            var saved = await _api.PatchAsync(changed.UpdateBody(), flight.Token);
            if (generation != _generation)
            {
                return;
            }
            Preferences = saved;
        }
        catch (Exception failure)
        {
            if (generation != _generation)
            {
                return;
            }
            // Safe to roll back only because nothing newer exists: previous is the value this edit
            // replaced.
            Preferences = previous;
            // A cancellation of this edit's own flight, such as the caller's token, rolls back
            // silently with no error shown.
            if (failure is OperationCanceledException && flight.IsCancellationRequested)
            {
                return;
            }
            LastError = _api.ServerMessage(failure) ?? SaveFailed.Text(_localization);
        }
        finally
        {
            // A newer edit may already own _inFlight; clearing it here would drop that edit's
            // source.
            if (ReferenceEquals(_inFlight, flight))
            {
                _inFlight = null;
            }
            flight.Dispose();
        }
    }

    /// <summary>
    /// A zone without an IANA id and no known mapping keeps its Windows id as is.
    /// </summary>
    public static string IanaZone(TimeZoneInfo zone)
    {
        if (zone.HasIanaId)
        {
            return zone.Id;
        }
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) ? iana : zone.Id;
    }
}
