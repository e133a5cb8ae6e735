/*
 * Holds the current user's join requests, loaded through the injected list call and exposed as
 * observable Requests and Phase properties. Start connects the optional presence socket so that a
 * mine-changed frame or a reconnect refreshes the list and reloads workspaces. It then runs the
 * first refresh, and Stop unhooks and disconnects the socket. A generation counter lets only the
 * newest fetch write its results. Start and Stop do nothing when the model is already in the
 * requested running state.
 */
using System;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.Observation;
using Taltenor.Core.Presence;

namespace Taltenor.Core.Windows;

public sealed class MyJoinRequestsModel : ObservableObject, IDisposable
{
    public const string MineChangedEvent = "join-requests:mine-changed";

    public enum LoadPhase { Loading, Loaded, Failed }

    private LoadPhase _phase = LoadPhase.Loading;
    private ValueList<MyJoinRequest> _requests = ValueList<MyJoinRequest>.Empty;
    public LoadPhase Phase { get => _phase; private set => SetProperty(ref _phase, value); }
    public ValueList<MyJoinRequest> Requests { get => _requests; private set => SetProperty(ref _requests, value); }
    /// <summary>
    /// Counts every fetch that started, including fetches whose results were later dropped as
    /// stale.
    /// </summary>
    public int Fetches { get; private set; }

    private readonly Func<Task<ValueList<MyJoinRequest>>> _list;
    private readonly Func<Task> _reloadWorkspaces;
    private readonly PresenceSocket? _socket;
    /// <summary>
    /// Goes up with each fetch and with Stop, and a fetch keeps its result only if the counter
    /// still matches the value it captured.
    /// </summary>
    private int _generation;
    private bool _running;

    public MyJoinRequestsModel(
        Func<Task<ValueList<MyJoinRequest>>> list,
        Func<Task>? reloadWorkspaces = null,
        PresenceSocket? socket = null)
    {
        _list = list;
        _reloadWorkspaces = reloadWorkspaces ?? (() => Task.CompletedTask);
        _socket = socket;
    }

    public void Start()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        if (_socket is not null)
        {
            _socket.OnFrame = (eventName, _) =>
            {
                if (eventName == MineChangedEvent)
                {
                    Answered();
                }
            };
            _socket.OnReconnected = Answered;
            _socket.ConnectAccount();
        }
        Refresh();
    }

    public void Stop()
    {
        if (!_running)
        {
            return;
        }
        _running = false;
        // Any fetch still in flight now sees a different generation and drops its result.
        _generation++;
        if (_socket is not null)
        {
            _socket.OnFrame = null;
            _socket.OnReconnected = null;
            _socket.Disconnect();
        }
    }

    public void Dispose() => Stop();

    private void Answered()
    {
        if (!_running)
        {
            return;
        }
        Refresh();
        // Not awaited; a failed workspace reload is logged by name only and never reaches the
        // caller.
        _ = ReloadWorkspacesAsync();
    }

    private async Task ReloadWorkspacesAsync()
    {
        try
        {
            await _reloadWorkspaces();
        }
        catch (Exception error)
        {
            Log.App($"the workspaces did not reload after a join request cue: {error.GetType().Name}");
        }
    }

    /// <summary>
    /// Fire-and-forget; RefreshAsync catches failures from the list call itself.
    /// </summary>
    public void Refresh() => _ = RefreshAsync();

    public async Task RefreshAsync()
    {
        if (!_running)
        {
            return;
        }

        _generation++;
        var generation = _generation;
        Fetches += 1;
        try
        {
            var requests = await _list();
            if (generation != _generation)
            {
                return;
            }
            Requests = requests;
            Phase = LoadPhase.Loaded;
        }
        catch (Exception error)
        {
            if (generation != _generation)
            {
                return;
            }
            Log.App($"the join requests did not load: {error.GetType().Name}");
            // Only a failed first load shows Failed; a later failure keeps the phase Loaded and
            // the list as it was.
            if (Phase == LoadPhase.Loading)
            {
                Phase = LoadPhase.Failed;
            }
        }
    }
}
