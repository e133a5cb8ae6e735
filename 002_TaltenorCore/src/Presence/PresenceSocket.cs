using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Taltenor.Core.Presence;

using App = Taltenor.Core.App;

public sealed class PresenceSocket
{
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(20);

    private readonly Uri _baseUrl;

    private readonly Func<IPresenceWebSocket> _makeSocket;

    private readonly TimeProvider _time;

    private readonly Taltenor.Core.Preferences.Localization? _localization;

    public Action<string, byte[]>? OnFrame { get; set; }

    public Action<Status>? OnStatusChange { get; set; }

    public Action? OnReconnected { get; set; }

    public Action? OnNoAccess { get; set; }

    public Status CurrentStatus { get; private set; } = new Status.Idle();

    public PresenceSocket(
        Func<bool, Task<string>> accessToken,
        Uri? baseUrl = null,
        Func<IPresenceWebSocket>? makeSocket = null,
        TimeProvider? timeProvider = null,
        Taltenor.Core.Preferences.Localization? localization = null)
    {
        _accessToken = accessToken;
        // The same API the rest of the clients reach, never one of their own.
        _baseUrl = baseUrl ?? Taltenor.Core.APIClient.AppEnvironment.ApiBaseUrl;
        _makeSocket = makeSocket ?? (() => new ClientPresenceWebSocket());
        _time = timeProvider ?? TimeProvider.System;
        _localization = localization;
    }

    public void Connect(string workspaceId)
    {
        ConnectTo(new Target.Workspace(workspaceId));
    }

    public void ConnectAccount()
    {
        ConnectTo(new Target.Account());
    }

    private void ConnectTo(Target target)
    {
        // A caller asking again (resume, the app starting twice) must not tear
        // down a connection that is already live or trying.
        if (_target == target && CurrentStatus is not Status.Idle && !IsRefused)
        {
            return;
        }
        // The room belongs to whichever connection it was entered on. Keeping
        // it across a switch would name a room the new one was never given.
        if (_target != target)
        {
            _enteredRoomId = null;
            _hasAuthenticated = false;
        }

        _target = target;
        _backoff.Reset();
        _authFailures = 0;
        // Teardown cancels the previous run, whose cancellation checks then keep it from
        // scheduling a retry of its own.
        Teardown();
        StartAttempt();
    }

    public void Disconnect()
    {
        // The target is cleared before Teardown, so a retry already scheduled finds no target and
        // stops.
        _target = null;
        _enteredRoomId = null;
        _hasAuthenticated = false;
        Teardown();
        Set(new Status.Idle());
    }

    public void ReconnectNow()
    {
        // A sign-out is not something a tap on reconnect undoes.
        if (_target == null || IsRefused)
        {
            return;
        }

        _backoff.Reset();
        Teardown();
        StartAttempt();
    }

    private bool IsRefused => CurrentStatus is Status.Refused;

    private ReconnectBackoff _backoff = new();

    private PingWatchdog _watchdog = new();

    private CancellationTokenSource? _runLoop;

    private CancellationTokenSource? _pingLoop;

    private readonly Func<bool, Task<string>> _accessToken;

    private int _authFailures;

    private bool _isAuthenticated;

    private bool _refreshTokenNextAttempt;

    // Set once a connection is acknowledged. This separates a genuine
    // reconnect from the ordinary initial connection.
    private bool _hasAuthenticated;

    private Target? _target;

    // The room entered on this connection, remembered so it survives a
    // reconnect and is re-entered once authentication is acknowledged.
    private string? _enteredRoomId;

    private IPresenceWebSocket? _task;

    public void Enter(string roomId)
    {
        // This is remembered even when the send below is held back, so the room is entered once
        // the acknowledgement arrives.
        _enteredRoomId = roomId;
        Send("enter", new Dictionary<string, string> { ["roomId"] = roomId });
    }

    public void Leave(string roomId)
    {
        // Leaving some other room keeps the remembered one.
        if (_enteredRoomId == roomId)
        {
            _enteredRoomId = null;
        }
        Send("leave", new Dictionary<string, string> { ["roomId"] = roomId });
    }

    public void Typing(string roomId)
    {
        Send("chat:typing", new Dictionary<string, string> { ["roomId"] = roomId });
    }

    public void Send(string eventName, Dictionary<string, string>? payload = null)
    {
        // Anything sent before the acknowledgement would be refused and cost a
        // close, so the socket simply holds it back instead.
        if (_task is not { } socket || (eventName != "auth" && !_isAuthenticated))
        {
            return;
        }

        var frame = EncodeFrame(eventName, payload ?? new Dictionary<string, string>());
        socket.Send(frame, error => App.Log.Presence($"send failed: {error.Message}"));
    }

    // The event's name, then its data as an object of string values.
    internal static string EncodeFrame(string eventName, Dictionary<string, string> payload)
    {
        var writer = new Taltenor.Core.APIClient.AppleJsonSerialization.Writer().BeginObject().Key("event").String(eventName).Key("data")
            .BeginObject();
        foreach (var (key, value) in payload)
        {
            writer.Key(key).String(value);
        }

        return writer.EndObject().EndObject().ToString();
    }

    private void StartAttempt()
    {
        if (_target is not { } target)
        {
            return;
        }

        Set(new Status.Connecting());
        var cancellation = new CancellationTokenSource();
        _runLoop = cancellation;
        _ = RunAsync(target, cancellation.Token);
    }

    private async Task RunAsync(Target target, CancellationToken cancellation)
    {
        // Off the caller's frame, so a frame that is answered without awaiting
        // anything cannot read as having finished its run synchronously.
        await Task.Yield();

        string token;
        try
        {
            // True asks for a fresh token rather than the cached one. It is set after a 4001
            // close.
            token = await _accessToken(_refreshTokenNextAttempt);
            _refreshTokenNextAttempt = false;
        }
        catch (Exception error)
        {
            // No token to authenticate with. That is the sign-in's to fix, and
            // the connection's to keep trying until it has.
            App.Log.Presence($"no access token ({error.Message})");
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            ScheduleReconnect();
            return;
        }

        // A Teardown during the token fetch abandons this run. Going on would open a socket that
        // no Teardown tracks.
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        var uri = SocketUrl(_baseUrl);
        if (uri is null)
        {
            // A malformed base URL does not improve on retry, so the socket refuses instead of
            // scheduling one.
            Set(new Status.Refused(App.WindowsWords.PresenceMalformedUrl.Text(_localization)));
            return;
        }

        // Whatever this connection was holding back is gone with it; it is not
        // authenticated until the server says so.
        _isAuthenticated = false;

        var task = _makeSocket();
        _task = task;

        // A failed connect folds in with a close rather than being handled
        // twice: both mean the connection is gone, and either code says why.
        var opened = true;
        try
        {
            await task.ConnectAsync(uri, cancellation);
        }
        catch (Exception)
        {
            opened = false;
        }

        if (opened)
        {
            // "auth" is the one event Send lets through before the acknowledgement. This frame
            // carries the token.
            Send("auth", AuthPayload(target, token));

            // One frame at a time, in the order they arrived, until the server
            // closes. Receiving ahead instead would let a later frame overtake
            // an earlier one whose work may suspend.
            while (!cancellation.IsCancellationRequested)
            {
                PresenceSocketMessage message;
                try
                {
                    message = await task.ReceiveAsync(cancellation);
                }
                catch (Exception)
                {
                    break;
                }

                Handle(message);
            }
        }

        // Teardown has already cancelled this run and may have installed a new socket and loop, so
        // returning here keeps this run from clearing the new socket or scheduling a second retry.
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        var code = task.CloseCode;
        App.Log.Presence($"socket closed with code {code}");
        StopPingLoop();
        _isAuthenticated = false;
        _task = null;

        switch (CloseMeaningFor(code))
        {
            case CloseMeaning.Fatal fatal:
                Set(new Status.Refused(RefusalText(fatal.Reason)));
                // Only 4003 raises OnNoAccess. 4000 is refused just as firmly, with no callback.
                if (code == 4003)
                {
                    OnNoAccess?.Invoke();
                }
                break;
            case CloseMeaning.TokenRejected _:
                // _authFailures is cleared by an acknowledgement or a new ConnectTo. With
                // MaximumAuthFailures at 3, the first two rejections each refresh the token and
                // retry, and the third refuses.
                _authFailures += 1;
                if (_authFailures >= MaximumAuthFailures)
                {
                    Set(new Status.Refused(App.WindowsWords.PresenceSessionInvalid.Text(_localization)));
                }
                else
                {
                    // The server rejected the token: the cached one is no good.
                    _refreshTokenNextAttempt = true;
                    ScheduleReconnect();
                }
                break;
            case CloseMeaning.Draining _:
                // The server is going away on purpose, so the retry starts the delay sequence
                // over.
                _backoff.Reset();
                ScheduleReconnect();
                break;
            case CloseMeaning.Retryable _:
                // A clean close and a lost connection look exactly like this,
                // and both deserve another wire.
                ScheduleReconnect();
                break;
        }
    }

    private void Handle(PresenceSocketMessage message)
    {
        // Text frames are re-encoded so both kinds parse the same way. A frame with neither is
        // empty, fails to parse, and is dropped below.
        var data = message.Text is { } text ? Encoding.UTF8.GetBytes(text) : message.Data ?? [];

        // Any frame at all shows the server is alive, readable or not.
        _watchdog.HeardFromServer();

        JsonElement envelope;
        try
        {
            using var document = JsonDocument.Parse(data);
            // The document is disposed at the end of this block, so the root is cloned to outlive
            // it.
            envelope = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Something this client cannot read. The countdown has already been
            // restarted by the server's own liveness.
            return;
        }

        if (envelope.ValueKind != JsonValueKind.Object
            || !envelope.TryGetProperty("event", out var eventElement)
            || eventElement.ValueKind != JsonValueKind.String)
        {
            return;
        }

        var eventName = eventElement.GetString()!;

        // The acknowledgement is what proves the grant, so only once it lands is
        // the connection really up - and what was entered before is entered
        // again.
        if (eventName == AcknowledgementEvent(_target!) && !_isAuthenticated)
        {
            _isAuthenticated = true;
            _authFailures = 0;
            _backoff.Reset();
            Set(new Status.Connected());
            StartPingLoop();

            if (_enteredRoomId is { } roomId)
            {
                Send("enter", new Dictionary<string, string> { ["roomId"] = roomId });
            }

            // Only a reconnect: the initial connection acknowledges too, and a
            // listener should not catch up on an outage it never suffered.
            if (_hasAuthenticated)
            {
                OnReconnected?.Invoke();
            }

            // This is set only after the check above, so the first acknowledgement never raises
            // OnReconnected.
            _hasAuthenticated = true;
        }

        // The acknowledgement frame is passed on too. A missing "data" reads as an empty object.
        OnFrame?.Invoke(eventName, Payload(envelope.TryGetProperty("data", out var dataElement) ? dataElement : null));
    }

    public const string AccountReady = "account:ready";

    // Only an object or an array is passed on; anything else reads as empty.
    public static byte[] Payload(JsonElement? data)
    {
        if (data is { ValueKind: JsonValueKind.Object or JsonValueKind.Array } element)
        {
            return Encoding.UTF8.GetBytes(element.GetRawText());
        }

        return "{}"u8.ToArray();
    }

    private static string AcknowledgementEvent(Target target) => target switch
    {
        Target.Account _ => AccountReady,
        _ => "presence",
    };

    private static Dictionary<string, string> AuthPayload(Target target, string token)
    {
        return target switch
        {
            Target.Workspace workspace => new Dictionary<string, string>
            {
                ["accessToken"] = token,
                ["workspaceId"] = workspace.Id,
            },
            _ => new Dictionary<string, string>
            {
                ["accessToken"] = token,
                ["scope"] = "account",
            },
        };
    }

    public const int MaximumAuthFailures = 3;

    private void ScheduleReconnect()
    {
        if (_target == null)
        {
            return;
        }

        var delay = _backoff.NextDelay();
        Set(new Status.WaitingToReconnect(delay));
        // A cancellation of its own, so disconnecting during the wait attaches
        // nothing: the retry either stops or it is the only one left.
        var cancellation = new CancellationTokenSource();
        // This replaces the token of the run that just ended, so a Teardown during the wait
        // cancels the wait itself.
        _runLoop = cancellation;
        _ = WaitThenStartAsync(delay, cancellation.Token);
    }

    private async Task WaitThenStartAsync(double delay, CancellationToken cancellation)
    {
        try
        {
            // Waiting through the injected TimeProvider lets a test advance time instead of
            // sleeping.
            await Task.Delay(TimeSpan.FromSeconds(delay), _time, cancellation);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        StartAttempt();
    }

    private void Teardown()
    {
        _runLoop?.Cancel();
        _runLoop = null;
        StopPingLoop();
        _isAuthenticated = false;

        // 1001 - the one close that asks for no reconnect, so cancelling the
        // socket does not turn into one behind the caller's back.
        _task?.Cancel(GoingAway);
        _task = null;
    }

    public const int GoingAway = 1001;

    private void StartPingLoop()
    {
        StopPingLoop();
        // A new watchdog per connection, so silence on the previous wire does not count against
        // this one.
        _watchdog = new PingWatchdog();
        var cancellation = new CancellationTokenSource();
        _pingLoop = cancellation;
        _ = PingAsync(cancellation.Token);
    }

    private async Task PingAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(PingInterval, _time, cancellation);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            switch (_watchdog.Tick())
            {
                case PingWatchdog.Action.Ping:
                    // A ping sent while unauthenticated is held back by Send.
                    Send("ping");
                    break;
                case PingWatchdog.Action.Reconnect:
                {
                    App.Log.Presence("no answer to 2 pings, reconnecting");
                    // ReconnectNow tears down, which cancels this loop's own token, so the loop
                    // stops here rather than ticking again.
                    ReconnectNow();
                    return;
                }
            }
        }
    }

    private void StopPingLoop()
    {
        _pingLoop?.Cancel();
        _pingLoop = null;
    }

    private void Set(Status newValue)
    {
        // Status records compare by value, so a repeat of the same status, or a wait of the same
        // length, raises no change.
        if (CurrentStatus == newValue)
        {
            return;
        }

        CurrentStatus = newValue;
        App.Log.Presence(newValue.Describe());
        OnStatusChange?.Invoke(newValue);
    }

    public static CloseMeaning CloseMeaningFor(int code)
    {
        return code switch
        {
            4000 => new CloseMeaning.Fatal(App.WindowsWords.PresenceServerRejected.English),
            4001 => new CloseMeaning.TokenRejected(),
            4003 => new CloseMeaning.Fatal(App.WindowsWords.PresenceNoAccess.English),
            1012 => new CloseMeaning.Draining(),
            _ => new CloseMeaning.Retryable(),
        };
    }

    // The app owns the strings shown to the person, in their own words.
    private string RefusalText(string english)
    {
        // This maps the English reasons from CloseMeaningFor back to their localized text. Any
        // other reason is shown as it is.
        if (english == App.WindowsWords.PresenceServerRejected.English)
        {
            return App.WindowsWords.PresenceServerRejected.Text(_localization);
        }
        if (english == App.WindowsWords.PresenceNoAccess.English)
        {
            return App.WindowsWords.PresenceNoAccess.Text(_localization);
        }
        return english;
    }

    /// <summary>
    /// A base with path /v1/ gives /v1/ws/presence, and a root base gives /ws/presence. An http
    /// base becomes ws and an https base becomes wss.
    /// </summary>
    public static Uri? SocketUrl(Uri baseUrl)
    {
        if (!baseUrl.IsAbsoluteUri)
        {
            return null;
        }

        var scheme = baseUrl.Scheme.ToLowerInvariant() switch
        {
            "http" or "ws" => "ws",
            "https" or "wss" => "wss",
            _ => null,
        };
        if (scheme == null)
        {
            return null;
        }

        var prefix = baseUrl.AbsolutePath.EndsWith('/') ? baseUrl.AbsolutePath[..^1] : baseUrl.AbsolutePath;
        return new UriBuilder(baseUrl)
        {
            Scheme = scheme,
            Port = baseUrl.IsDefaultPort ? -1 : baseUrl.Port,
            Path = prefix + "/ws/presence",
        }.Uri;
    }

    public abstract record CloseMeaning
    {
        public sealed record Retryable : CloseMeaning;

        public sealed record TokenRejected : CloseMeaning;

        public sealed record Draining : CloseMeaning;

        public sealed record Fatal(string Reason) : CloseMeaning;
    }

    // What a presence connection is for: one workspace, or the account as a
    // whole.
    private abstract record Target
    {
        public sealed record Workspace(string Id) : Target;

        public sealed record Account : Target;
    }

    public abstract record Status
    {
        public sealed record Idle : Status;

        public sealed record Connecting : Status;

        public sealed record Connected : Status;

        public sealed record WaitingToReconnect(double AfterSeconds) : Status;

        public sealed record Refused(string Reason) : Status;

        public string Describe()
        {
            return this switch
            {
                Idle _ => "idle",
                Connecting _ => "connecting",
                Connected _ => "connected",
                WaitingToReconnect w => $"waitingToReconnect(afterSeconds: {w.AfterSeconds.ToString("0.0###", CultureInfo.InvariantCulture)})",
                Refused r => $"refused(reason: \"{r.Reason}\")",
                _ => GetType().Name,
            };
        }
    }
}
