using System.Text.Json;
using Taltenor.Core.App;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.APIClient;

/// <summary>
/// I keep the Taltenor account session in memory, mirror the refresh token
/// and the access token into the session token store, and refresh the
/// access token so the user stays signed in without typing a password.
///
/// <para>
/// A request that meets a 401 gets at most one refresh and one retry,
/// never a loop. A refresh that fails for a transport reason keeps the
/// session and waits for the next signal; only a rejection that ends the
/// session clears the store. When a rotated pair cannot be saved it is
/// kept in memory, and the next request retries the save.
/// </para>
/// </summary>
public sealed class AuthSession : ObservableObject
{
    public const string AccessAccount = "accessToken";
    public const string RefreshAccount = "refreshToken";
    private const string CachedUserKey = "cachedUser";

    public SessionState State { get => _state; private set => SetProperty(ref _state, value); }
    private SessionState _state = SessionState.Restoring;
    public Action<SessionState>? OnStateChange { get; set; }

    public string? SignInError { get => _signInError; private set => SetProperty(ref _signInError, value); }
    private string? _signInError;

    public bool IsSigningIn { get => _isSigningIn; private set => SetProperty(ref _isSigningIn, value); }
    private bool _isSigningIn;

    public User? User => State is SessionState.SignedInState s ? s.User : null;

    private readonly APIClient _api;
    private readonly ISessionTokenStore _keychain;
    private readonly TaltenorDefaults _defaults;
    private readonly TimeProvider _time;
    private readonly Localization? _localization;
    private TokenRefreshPolicy _policy = new();

    private AccessToken? _accessToken;
    private string? _refreshToken;
    private string? _replacedAfterRejection;
    private Task<TokenPair>? _refreshInFlight;
    private readonly Lock _refreshGate = new();
    private Task _keychainTail = Task.CompletedTask;
    private readonly Lock _keychainGate = new();
    private int _epoch;
    private readonly IReadOnlyList<TimeSpan> _saveRetryDelays;
    private int _pendingKeychainWork;

    /// <summary>
    /// The newest minted pair, held in memory after its store write gave up.
    /// A retried save that lands clears it; until then every request retries
    /// the save first.
    /// </summary>
    public TokenPair? UnsavedPair { get => _unsavedPair; private set => SetProperty(ref _unsavedPair, value); }
    private TokenPair? _unsavedPair;
    private bool _isRetryingSave;

    public AuthSession(
        APIClient? api = null,
        ISessionTokenStore? keychain = null,
        TaltenorDefaults? defaults = null,
        IReadOnlyList<TimeSpan>? saveRetryDelays = null,
        TimeProvider? timeProvider = null,
        Localization? localization = null)
    {
        _api = api ?? new APIClient();
        _keychain = keychain ?? SessionKeychain.Session;
        _defaults = defaults ?? SharedDefaults.Store;
        _saveRetryDelays = saveRetryDelays ?? [TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];
        _time = timeProvider ?? TimeProvider.System;
        _localization = localization;
        // The request layer calls back here on a 401 for the one refresh and retry.
        _api.TokenAfterRejection = TokenAfterRejectionAsync;
    }

    /// <summary>
    /// Reads the stored tokens and cached user, then verifies them against
    /// the server. A 401 or 403 means the session is genuinely over. Any
    /// other failure keeps the cached user on screen so a launch offline
    /// still shows the home.
    /// </summary>
    public async Task RestoreAsync()
    {
        // The migration runs before any read, so the reads below see the migrated items.
        await _keychain.MigrateAsync([RefreshAccount, AccessAccount]);
        _refreshToken = await TryReadAsync(RefreshAccount);
        var access = await TryReadAsync(AccessAccount);
        _accessToken = AccessToken.Parse(access);

        if (_refreshToken is null)
        {
            Log.Auth("no stored refresh token");
            SetState(SessionState.SignedOut);
            return;
        }

        var cached = CachedUser();
        // The cached user goes on screen before the network answers, so a slow /me does not hold
        // the home back.
        if (cached is not null) SetState(SessionState.SignedIn(cached));

        try
        {
            var user = await MeAsync();
            Cache(user);
            SetState(SessionState.SignedIn(user));
        }
        catch (APIError err) when (err.Status is 401 or 403)
        {
            ClearSession();
        }
        catch
        {
            // Offline or the backend is down. Keep what is on screen.
            if (State is SessionState.RestoringState)
            {
                var offline = CachedUser();
                SetState(offline is not null ? SessionState.SignedIn(offline) : SessionState.SignedOut);
            }
        }
    }

    private async Task<string?> TryReadAsync(string account)
    {
        try { return await _keychain.GetStringAsync(account); }
        catch { return null; }
    }

    /// <summary>Signs in with an email and a password and stores the pair.</summary>
    public async Task SignInAsync(string email, string password)
    {
        SignInError = null;
        IsSigningIn = true;
        try
        {
            var body = new LoginRequest(email, password);
            var response = await _api.Send<AuthResponse>("POST", "/auth/login", body);
            await AdoptAsync(response);
        }
        catch (APIError err) { SignInError = err.Message; }
        catch (Exception ex) when (APIError.IsTransportFailure(ex))
            { SignInError = APIError.Transport(ex, AppEnvironment.ApiBaseUrl).Message; }
        catch { SignInError = WindowsWords.SignInUnreadableAnswer.Text(_localization); }
        finally { IsSigningIn = false; }
    }

    /// <summary>Redeems a ticket the desktop app read off the deep link.</summary>
    public async Task RedeemHandoffAsync(string ticket)
    {
        var response = await _api.Send<AuthResponse>(
            "POST", "/auth/desktop-handoff/redeem", new RedeemHandoffRequest(ticket));
        await AdoptAsync(response);
    }

    /// <summary>
    /// Revokes the session on the server, then clears the store either
    /// way. The server call is best effort, because signing out while
    /// offline still has to work.
    /// </summary>
    public async Task SignOutAsync()
    {
        // The token is captured before the await, because a concurrent refresh or clear can change
        // the field meanwhile.
        var refresh = _refreshToken;
        if (refresh is not null)
        {
            try
            {
                await _api.SendReturningData("POST", "/auth/logout", new RefreshRequest(refresh));
            }
            catch { }
        }
        // The store is cleared even when the server call failed.
        ClearSession();
    }

    /// <summary>
    /// Hands the request layer a token for the next call. A pair kept in
    /// memory after its store write gave up is saved again first, then I
    /// refresh when the policy asks for it.
    /// </summary>
    public async Task<string> AccessTokenForRequestAsync()
    {
        if (UnsavedPair is not null) await RetryUnsavedPairAsync();
        if (_policy.ShouldRefreshBeforeRequest(_accessToken, _time.GetUtcNow()))
            await RefreshTokensAsync();
        // No access token after the refresh step means there is nothing to send, so the caller
        // gets NoRefreshToken.
        return _accessToken?.Raw ?? throw RefreshFailure.NoRefreshToken;
    }

    /// <summary>
    /// Forgets the access token in memory.
    /// </summary>
    public void InvalidateAccessToken()
    {
        _accessToken = null;
    }

    /// <summary>
    /// I check that the token still opens the account, and replace the
    /// cached user when it does. Failure leaves everything as it stands.
    /// </summary>
    public async Task RefreshUserAsync()
    {
        User user;
        try { user = await MeAsync(); }
        catch { return; }
        Cache(user);
        SetState(SessionState.SignedIn(user));
    }

    public async Task<User> MeAsync()
    {
        var token = await AccessTokenForRequestAsync();
        return await _api.Send<User>("GET", "/me", null, token);
    }

    /// <summary>
    /// The request layer calls this when a 401 lands, with the token that
    /// was sent. While proactive refresh is disabled I refresh once and
    /// retry once, but only when the rejected token is still the current
    /// one. I return null otherwise, so the caller surfaces the 401.
    /// </summary>
    public async Task<string?> TokenAfterRejectionAsync(string rejectedToken)
    {
        // With proactive refresh active the token is already kept fresh,
        // so the 401 is surfaced instead of looping.
        if (!_policy.ProactiveRefreshDisabled) return null;
        if (rejectedToken == _replacedAfterRejection &&
            _accessToken is { } current && current.Raw != rejectedToken)
            return current.Raw;
        if (_accessToken?.Raw != rejectedToken) return null;
        try { await RefreshTokensAsync(); }
        catch (RefreshFailure) { return null; }
        // Remembering the rejected token lets the next caller with the same 401 reuse this result
        // through the check above.
        _replacedAfterRejection = rejectedToken;
        return _accessToken?.Raw;
    }

    /// <summary>
    /// I trade the refresh token for a fresh pair. The server rotates the
    /// pair on every use, so the old pair is dead the moment this returns.
    /// </summary>
    public async Task<TokenPair> RefreshTokensAsync()
    {
        Task<TokenPair> task;
        bool startedHere;
        using (_refreshGate.EnterScope())
        {
            if (_refreshInFlight is { } existing)
            {
                task = existing;
                startedHere = false;
            }
            else
            {
                task = PerformRefreshAsync();
                _refreshInFlight = task;
                startedHere = true;
            }
        }

        // A caller that joined a refresh already in flight shares its
        // result; only the caller that started it clears the slot.
        if (!startedHere) return await task;

        try { return await task; }
        finally
        {
            using (_refreshGate.EnterScope())
            {
                // Only the task this caller started is cleared. A refresh started later stays
                // published.
                if (ReferenceEquals(_refreshInFlight, task)) _refreshInFlight = null;
            }
        }
    }

    private async Task<TokenPair> PerformRefreshAsync()
    {
        // Yield first so the in-flight task is published before any session
        // state is touched, letting a concurrent caller join it instead of
        // sending its own refresh with the same token.
        await Task.Yield();
        var refresh = _refreshToken;
        // With no refresh token the session cannot continue, so it is cleared and the caller gets
        // NoRefreshToken.
        if (refresh is null) { ClearSession(); throw RefreshFailure.NoRefreshToken; }

        // A sign-in or sign-out that lands while this request is out moves
        // the epoch on, and the stale result must then not touch the session.
        var startedIn = _epoch;
        try
        {
            var body = new RefreshRequest(refresh);
            var pair = await _api.Send<TokenPair>("POST", "/auth/refresh", body);
            if (_epoch != startedIn) throw RefreshFailure.NoRefreshToken;
            await StoreAsync(pair);
            return pair;
        }
        catch (APIError err)
        {
            var failure = RefreshFailure.ForStatus(err.Status);
            // The epoch check keeps a rejection of an old refresh token from signing out a session
            // adopted while that request was out.
            if (failure.ClearsSession && _epoch == startedIn)
            {
                Log.Auth($"refresh rejected with {err.Status}, signing out");
                ClearSession();
            }
            throw failure;
        }
        catch (RefreshFailure) { throw; }
        catch { throw RefreshFailure.Transient; }
    }

    // MARK: - Persistence

    /// <summary>
    /// A refresh still running, or a store write still queued. I check
    /// this on the way out, so a token pair minted a moment before quit is
    /// not lost.
    /// </summary>
    public bool HasPendingTokenWork
    {
        get
        {
            using (_refreshGate.EnterScope())
            {
                if (_refreshInFlight is not null) return true;
            }
            // The count is changed with Interlocked on other threads, so it is read with Volatile
            // rather than under the gate.
            return Volatile.Read(in _pendingKeychainWork) > 0;
        }
    }

    /// <summary>
    /// I wait for the queued work to land, for at most the time given.
    /// </summary>
    public async Task SettleAsync(TimeSpan limit)
    {
        var started = _time.GetTimestamp();
        // Polls every 50 ms, so a 2 second limit is about 40 checks.
        while (HasPendingTokenWork && _time.GetElapsedTime(started) < limit)
            await Task.Delay(TimeSpan.FromMilliseconds(50), _time);
        if (HasPendingTokenWork)
            Log.Auth($"quitting with token work still pending after {limit.TotalSeconds} seconds");
    }

    private async Task AdoptAsync(AuthResponse response)
    {
        // Moving the epoch makes any refresh still in flight discard its result instead of
        // overwriting the pair adopted here.
        _epoch++;
        await StoreAsync(response.Tokens);
        Cache(response.User);
        SetState(SessionState.SignedIn(response.User));
        SignInError = null;
    }

    private async Task StoreAsync(TokenPair pair)
    {
        _refreshToken = pair.RefreshToken;
        _accessToken = AccessToken.Parse(pair.AccessToken);
        if (_accessToken is not null) _policy.NoteMintedToken(_accessToken, _time.GetUtcNow());
        // Cleared before the save, so an older unsaved pair is not retried over this newer one.
        UnsavedPair = null;
        var outcome = await SaveAsync(pair, _saveRetryDelays);
        // A newer pair may have replaced this one while it waited on the
        // store. Whatever the token in memory is now has to survive.
        if (_refreshToken != pair.RefreshToken) return;
        if (outcome.RefreshSaved && outcome.AccessSaved) return;
        UnsavedPair = pair;
        Log.Auth("could not save the new token pair after every retry; kept in memory, the next request retries");
        // The old refresh token still in the store was retired by the
        // rotation above. Removing it makes a miss here read as no stored
        // token on the next launch. Queued like every store access, so it
        // never runs ahead of a save still in flight.
        if (!outcome.RefreshSaved)
            _ = EnqueueKeychain(async () =>
            {
                try { await _keychain.RemoveAsync(RefreshAccount); }
                catch (Exception ex)
                {
                    Log.Auth("could not remove the retired refresh token either: " + ex.Message);
                }
                return true;
            });
    }

    /// <summary>
    /// I save the pair held in memory after an earlier write gave up, once,
    /// and clear it only when that pair is still the one held. A retry
    /// already running makes this return without repeating it.
    /// </summary>
    private async Task RetryUnsavedPairAsync()
    {
        // Nothing to save, or a retry is already running, so this request goes ahead without
        // waiting for it.
        if (UnsavedPair is not { } pair || _isRetryingSave) return;
        _isRetryingSave = true;
        try
        {
            var outcome = await SaveAsync(pair, []);
            // Another StoreAsync may have replaced or cleared the held pair while this save waited
            // in the queue. Only the pair this save wrote is cleared.
            if (outcome.RefreshSaved && outcome.AccessSaved && UnsavedPair == pair)
            {
                UnsavedPair = null;
                Log.Auth("saved the token pair on a later attempt");
            }
        }
        finally { _isRetryingSave = false; }
    }

    /// <summary>
    /// Which of the two tokens a save managed to write.
    /// </summary>
    private sealed class SaveOutcome
    {
        public bool RefreshSaved;
        public bool AccessSaved;
    }

    /// <summary>
    /// Writes the pair, retrying after each delay given while an item has
    /// not landed yet. The write runs queued behind every earlier store
    /// access, so an older write never lands above a newer one.
    /// </summary>
    private Task<SaveOutcome> SaveAsync(
        TokenPair pair, IReadOnlyList<TimeSpan> retryDelays)
    {
        var keychain = _keychain;
        var time = _time;
        return EnqueueKeychain(async () =>
        {
            var outcome = new SaveOutcome();
            var attempt = 0;
            while (true)
            {
                try
                {
                    // Once the refresh token has landed, a retry only rewrites the access token.
                    if (!outcome.RefreshSaved)
                    {
                        await keychain.SetAsync(pair.RefreshToken, RefreshAccount);
                        outcome.RefreshSaved = true;
                    }
                    await keychain.SetAsync(pair.AccessToken, AccessAccount);
                    outcome.AccessSaved = true;
                    return outcome;
                }
                catch (Exception ex)
                {
                    Log.Auth(
                        $"keychain write failed, attempt {attempt + 1}: {ex.Message}");
                    // With the default delays of 250 ms, 1 s and 3 s, this is at most four
                    // attempts, about 0, 0.25, 1.25 and 4.25 seconds in. An empty list means
                    // exactly one attempt.
                    if (attempt >= retryDelays.Count) return outcome;
                    await Task.Delay(retryDelays[attempt], time);
                    attempt++;
                }
            }
        });
    }

    /// <summary>
    /// Queues the next store access behind whatever came before it. The
    /// count tracks the access until it finishes, so quitting can wait a
    /// short while for it.
    /// </summary>
    private Task<T> EnqueueKeychain<T>(Func<Task<T>> operation)
    {
        using (_keychainGate.EnterScope())
        {
            var previous = _keychainTail;
            // The count goes up before the access is queued and comes down in RunAfter's finally,
            // so HasPendingTokenWork never reads zero while an access is waiting or running.
            Interlocked.Increment(ref _pendingKeychainWork);
            var task = RunAfter(previous, operation);
            // The tail ignores the outcome of the access, so a failed write never faults the queue
            // and later accesses still run in order.
            _keychainTail = task.ContinueWith(
                _ => { }, TaskScheduler.Default);
            return task;
        }
    }

    private async Task<T> RunAfter<T>(Task previous, Func<Task<T>> operation)
    {
        try
        {
            await previous;
            return await operation();
        }
        finally { Interlocked.Decrement(ref _pendingKeychainWork); }
    }

    private void ClearSession()
    {
        // Any refresh in flight now fails its epoch check and leaves the cleared session alone.
        _epoch++;
        _accessToken = null;
        _refreshToken = null;
        UnsavedPair = null;
        // Queued behind any pending write, so an earlier save never lands
        // after this clear.
        _ = EnqueueKeychain(async () =>
        {
            // Each removal has its own try, so a failure on one still lets the other run.
            try { await _keychain.RemoveAsync(AccessAccount); } catch { }
            try { await _keychain.RemoveAsync(RefreshAccount); } catch { }
            return true;
        });
        _defaults.Remove(CachedUserKey);
        SetState(SessionState.SignedOut);
    }

    private void SetState(SessionState next)
    {
        // States are records, so an equal state skips the log line and the callback.
        if (State == next) return;
        State = next;
        // I log the state it actually changed to, not every path into it.
        Log.Auth(Describe(next));
        OnStateChange?.Invoke(next);
    }

    private static string Describe(SessionState state) => state switch
    {
        SessionState.RestoringState => "restoring",
        SessionState.SignedOutState => "signed out",
        SessionState.SignedInState s => "signed in as " + s.User.Email,
        _ => "unknown",
    };

    private void Cache(User user)
    {
        try { _defaults.Set(CachedUserKey, user, WireJson.Plain); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }
    }

    private User? CachedUser() => _defaults.Get<User>(CachedUserKey, WireJson.Plain);

    public abstract record SessionState
    {
        /// <summary>
        /// The private constructor limits SessionState to the three nested records.
        /// </summary>
        private SessionState() { }

        public sealed record RestoringState : SessionState;
        public sealed record SignedOutState : SessionState;
        public sealed record SignedInState(User User) : SessionState;

        public static SessionState Restoring { get; } = new RestoringState();
        public static SessionState SignedOut { get; } = new SignedOutState();
        public static SessionState SignedIn(User user) => new SignedInState(user);
    }
}
