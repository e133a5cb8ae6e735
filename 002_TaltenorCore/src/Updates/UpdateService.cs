using Taltenor.Core.App;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Updates;

/// <summary>
/// Keeps Taltenor up to date on Windows, through Velopack.
/// </summary>
/// <remarks>
/// Each update ends in a restart: the running version closes and the updater installs the new one
/// and starts it. What a person sees is an offer, a download, a restart, and the app back open.
/// Nothing is installed while someone is in a meeting.
///
/// <para>
/// <see cref="CheckAsync"/> asks the engine whether there is something to install. The engine
/// checks, downloads and verifies it; the presenter shows the windows and brings back the
/// person's choices.
/// </para>
/// </remarks>
public sealed class UpdateService : IUpdater, IDisposable
{
    /// <summary>How often Taltenor looks for a new version while it stays open.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>What the update window may be doing, in order.</summary>
    public enum Phase
    {
        Idle,
        Checking,
        Offering,
        Downloading,
        ReadyToInstall,
        WaitingForMeetingToEnd,
        Relaunching
    }

    /// <summary>The version the person chose to skip, kept between launches.</summary>
    public const string SkippedVersionKey = "windowsUpdateSkippedVersion";

    /// <summary>Whether the person turned automatic updates on, kept between launches.</summary>
    public const string AutomaticallyUpdateKey = "windowsUpdateAutomatically";

    readonly IUpdateEngine _engine;
    readonly IUpdatePresenter? _presenter;
    readonly TaltenorDefaults _defaults;
    readonly TimeProvider _time;
    readonly SynchronizationContext? _ui;
    ITimer? _timer;
    DateTimeOffset? _lastCheck;
    bool _userWaiting;
    bool _started;
    readonly CancellationTokenSource _stop = new();

    public UpdateService(
        IUpdateEngine engine,
        IUpdatePresenter? presenter,
        TaltenorDefaults defaults,
        TimeProvider? time = null)
    {
        _engine = engine;
        _presenter = presenter;
        _defaults = defaults;
        _time = time ?? TimeProvider.System;
        // Must be constructed on the UI thread. Timer ticks, Cancel presses and download progress
        // are posted here. With no context they run on whatever thread raised them.
        _ui = SynchronizationContext.Current;

        if (presenter != null)
            presenter.CancelRequested += () => OnUi(CancelByPerson);
    }

    /// <summary>Whether a meeting is on. Supplied by the app.</summary>
    public Func<bool>? IsCallInProgress { get; set; }

    /// <summary>Ask the app to close. The update is installed once it has quit.</summary>
    public Action? RequestQuit { get; set; }

    /// <summary>False when there is no presenter or this is not an installed build.</summary>
    public bool IsAvailable => _presenter != null && _engine.IsInstalled;

    public Phase State { get; private set; } = Phase.Idle;

    /// <summary>A version found while a meeting was on, shown when it ends.</summary>
    public UpdateOffer? HeldOffer { get; private set; }

    /// <summary>A version downloaded and waiting for the meeting to end before it is installed.</summary>
    public UpdateOffer? PendingRelaunch { get; private set; }

    public DateTimeOffset? LastCheck => _lastCheck;

    /// <summary>The version the person chose to skip, if they chose one.</summary>
    public string? SkippedVersion => _defaults.GetString(SkippedVersionKey);

    /// <summary>Whether the person took automatic updates, which never ask again.</summary>
    public bool AutomaticallyUpdates => _defaults.GetBool(AutomaticallyUpdateKey);

    /// <summary>A version handed to the engine to install when Taltenor next quits, if any.</summary>
    public UpdateOffer? InstallsOnQuit { get; private set; }

    /// <summary>Look now, then at every interval. A build that cannot update is left alone.</summary>
    public void Start()
    {
        // Only the first call does anything.
        if (_started) return;
        _started = true;

        if (!IsAvailable)
        {
            Log.App(_engine.IsInstalled
                ? "update: no update windows in this build, updates are off"
                : "update: not an installed build, updates are off");
            return;
        }

        Log.App(
            $"update: started, version {_engine.CurrentVersion}, " +
            $"a check now and every {CheckInterval.TotalHours:0} hours");
        // The timer is created unarmed, with an infinite due time and period. CheckAsync arms it
        // through ArmTimer once _lastCheck is set, and every firing is one-shot.
        _timer = _time.CreateTimer(_ => OnUi(OnTimer), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _ = CheckAsync(userInitiated: false);
    }

    /// <summary>Look now, because the person asked.</summary>
    public void CheckForUpdates()
    {
        if (!IsAvailable) return;
        _ = CheckAsync(userInitiated: true);
    }

    /// <summary>
    /// A call has ended. Install what was waiting for that, or show what was held back while one was
    /// on; never both.
    /// </summary>
    public void CallDidEnd()
    {
        // A waiting install takes priority, and any held offer is left for later.
        if (PendingRelaunch is { } pending)
        {
            PendingRelaunch = null;
            Log.App($"update: the meeting ended, installing {pending.Version} and relaunching");
            Relaunch(pending);
        }
        else if (HeldOffer is { } held)
        {
            // Cleared before showing so a repeated CallDidEnd does not show it twice.
            HeldOffer = null;
            Log.App($"update: the meeting ended, showing the held update {held.Version}");
            _ = OfferAsync(held, userInitiated: false);
        }
    }

    /// <summary>Look for an update, then offer it, download it quietly, or hold it.</summary>
    /// <remarks>
    /// A scheduled check that finds nothing or fails stays silent; one the person is waiting on
    /// says so. Without the person waiting, a skipped version is not shown, automatic updates
    /// download without a window, and a find during a meeting is held until it ends.
    /// </remarks>
    public async Task CheckAsync(bool userInitiated)
    {
        // Only one check, offer or download runs at a time. WaitingForMeetingToEnd and Relaunching
        // also block checks, so nothing new is looked for until the held install ends the meeting
        // wait.
        if (State is not UpdateService.Phase.Idle)
        {
            if (userInitiated)
            {
                Log.App($"update: check asked for while {State}, bringing it to the front");

                // A silent scheduled check becomes one the person waits on. Its result, up to date
                // or failed, is then shown.
                if (State == UpdateService.Phase.Checking && !_userWaiting)
                {
                    _userWaiting = true;
                    _presenter?.ShowChecking();
                }
                else
                    _presenter?.BringToFront();
            }

            return;
        }

        // A held offer is shown straight away, without checking again.
        if (userInitiated && HeldOffer is { } held)
        {
            HeldOffer = null;
            Log.App($"update: check started by the person, showing the held update {held.Version}");
            await OfferAsync(held, userInitiated: true);
            return;
        }

        State = UpdateService.Phase.Checking;
        _userWaiting = userInitiated;
        // The next scheduled check is timed from the start of this one, whoever started it. A
        // person's check at 15:00 moves the next scheduled one to 15:00 the following day.
        _lastCheck = _time.GetUtcNow();
        ArmTimer();
        Log.App("update: checking (" + (userInitiated ? "started by the person" : "scheduled") + ")");

        if (userInitiated)
            _presenter?.ShowChecking();

        var operation = BeginOperation();

        UpdateOffer? offer;

        try
        {
            // WaitAsync ends the wait as soon as the token is cancelled, even if the engine does
            // not observe it, so Cancel closes the window at once.
            offer = await _engine.CheckAsync(operation).WaitAsync(operation);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            State = UpdateService.Phase.Idle;
            _userWaiting = false;

            if (EndOperation())
            {
                Log.App("update: check cancelled by the person");
                _presenter?.Close();
            }

            return;
        }
        catch (Exception ex)
        {
            EndOperation();
            // Captured before the reset, since it decides whether the error is shown.
            var waiting = _userWaiting;
            State = UpdateService.Phase.Idle;
            _userWaiting = false;
            Log.App("update: check failed: " + Log.Describe(ex));

            if (waiting)
                _presenter?.ShowError(
                    new UpdateError(UpdateErrorKind.CheckFailed, ex.GetType().Name));

            return;
        }

        EndOperation();
        // Read after the check finishes, because a second request during the check may have set
        // _userWaiting.
        var look = _userWaiting;
        _userWaiting = false;
        State = UpdateService.Phase.Idle;

        if (offer is null)
        {
            Log.App($"update: up to date ({_engine.CurrentVersion})");

            if (look)
                _presenter?.ShowUpToDate(_engine.CurrentVersion);

            return;
        }

        Log.App($"update: {offer.Version} is available (this is {_engine.CurrentVersion})");

        if (!look && string.Equals(offer.Version, SkippedVersion, StringComparison.Ordinal))
        {
            Log.App($"update: {offer.Version} was skipped by the person, not shown");
            return;
        }

        // This runs after the skipped-version test, so a skipped version is not fetched quietly
        // either. It also runs before the meeting test: a quiet download only installs on quit, so
        // it need not wait for a meeting.
        if (!look && AutomaticallyUpdates)
        {
            // The person turned automatic updates on, so there is nothing for them to decline.
            await DownloadQuietlyAsync(offer);
            return;
        }

        // A missing IsCallInProgress counts as no meeting.
        if (!look && IsCallInProgress?.Invoke() == true)
        {
            HeldOffer = offer;
            Log.App($"update: a meeting is on, holding the update window for {offer.Version} until it ends");
            return;
        }

        await OfferAsync(offer, look);
    }

    async Task OfferAsync(UpdateOffer offer, bool userInitiated)
    {
        if (_presenter == null) return;

        var presenter = _presenter;
        State = UpdateService.Phase.Offering;
        Log.App($"update: showing {offer.Version} ({(userInitiated ? "started by the person" : "scheduled")})");

        var answer = await presenter.ShowUpdateAvailableAsync(
            offer, _engine.CurrentVersion, userInitiated, AutomaticallyUpdates);
        var choice = answer.Choice;
        Log.App($"update: the person chose {choice} for {offer.Version}");
        // The automatic-update choice is saved whatever else was chosen.
        if (answer.AutomaticallyUpdate != AutomaticallyUpdates)
        {
            _defaults.Set(AutomaticallyUpdateKey, answer.AutomaticallyUpdate);
            Log.App("update: automatic updates " + (answer.AutomaticallyUpdate ? "on" : "off"));
        }

        // Any choice other than these two goes on to download. RemindLater keeps nothing, so the
        // next scheduled check offers the version again.
        switch (choice)
        {
            case UpdateChoice.RemindLater:
                State = UpdateService.Phase.Idle;
                presenter.Close();

                return;

            case UpdateChoice.SkipThisVersion:
                _defaults.Set(SkippedVersionKey, offer.Version);
                State = UpdateService.Phase.Idle;
                presenter.Close();
                return;
        }

        State = UpdateService.Phase.Downloading;
        Log.App($"update: downloading {offer.Version}");
        var lastLogged = -1;
        var operation = BeginOperation();

        try
        {
            await _engine.DownloadAsync(
                offer,
                percent => OnUi(() =>
                {
                    // Progress posted before a cancel or a phase change can arrive afterwards and
                    // is dropped.
                    if (State != UpdateService.Phase.Downloading || operation.IsCancellationRequested)
                        return;
                    presenter.ShowProgress(offer, percent);
                    // The lastLogged < 0 test is needed because C# integer division truncates
                    // toward zero, so -1 / 25 is 0, the same bucket as 0 to 24. With reports 3,
                    // 10, 27, 60, 100 this logs 3, 27, 60 and 100.
                    if (percent / 25 != lastLogged / 25 || lastLogged < 0)
                    {
                        lastLogged = percent;
                        Log.App($"update: download {percent}%");
                    }
                }),
                operation);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            State = UpdateService.Phase.Idle;

            if (EndOperation())
            {
                Log.App($"update: download of {offer.Version} cancelled by the person");
                presenter.Close();
            }

            return;
        }
        catch (UpdateVerificationException ex)
        {
            EndOperation();
            State = UpdateService.Phase.Idle;
            Log.App($"update: {offer.Version} failed its signature check: {ex.Message}");
            presenter.ShowError(new UpdateError(UpdateErrorKind.VerificationFailed, ex.Message));
            return;
        }
        catch (Exception ex)
        {
            EndOperation();
            State = UpdateService.Phase.Idle;
            Log.App($"update: download of {offer.Version} failed: " + Log.Describe(ex));
            presenter.ShowError(new UpdateError(UpdateErrorKind.DownloadFailed, ex.GetType().Name));
            return;
        }

        EndOperation();
        Log.App($"update: {offer.Version} downloaded and checked");
        State = UpdateService.Phase.ReadyToInstall;
        var action = await presenter.ShowReadyToInstallAsync(offer);
        Log.App($"update: the person chose {action} for {offer.Version}");
        presenter.Close();

        if (action == ReadyChoice.Later)
        {
            State = UpdateService.Phase.Idle;
            return;
        }

        // Asked again, since a meeting may have started during the download or the ready window.
        if (IsCallInProgress?.Invoke() == true)
        {
            PendingRelaunch = offer;
            State = UpdateService.Phase.WaitingForMeetingToEnd;
            Log.App($"update: a meeting is on, installing {offer.Version} when it ends");
            return;
        }

        Relaunch(offer);
    }

    /// <summary>
    /// The path with automatic updates on: no window, no dialog, no question. The update is fetched
    /// in the background and installed when Taltenor next quits.
    /// </summary>
    async Task DownloadQuietlyAsync(UpdateOffer offer)
    {
        State = UpdateService.Phase.Downloading;
        Log.App($"update: automatic updates are on, downloading {offer.Version} without a window");

        try
        {
            // This uses _stop.Token, not BeginOperation, so _operation stays null and Cancel is
            // ignored. Only Dispose stops a quiet download.
            await _engine.DownloadAsync(offer, _ => { }, _stop.Token);
        }
        catch (Exception ex)
        {
            State = UpdateService.Phase.Idle;
            Log.App($"update: automatic download of {offer.Version} failed: " + Log.Describe(ex));
            return;
        }

        State = UpdateService.Phase.Idle;
        InstallsOnQuit = offer;
        Log.App($"update: {offer.Version} downloaded and checked, it installs when Taltenor quits");
    }

    /// <summary>Hand what is waiting to the updater, to install once Taltenor has quit.</summary>
    public void InstallOnQuit()
    {
        // Nothing is handed over once a relaunch has already applied an update.
        if (InstallsOnQuit is not { } offer || State == UpdateService.Phase.Relaunching) return;
        InstallsOnQuit = null;

        try
        {
            _engine.ApplyOnExit(offer);
            Log.App($"update: the updater installs {offer.Version} once Taltenor has quit");
        }
        catch (Exception ex)
        {
            Log.App("update: could not start the updater on quit: " + Log.Describe(ex));
        }
    }

    /// <summary>The check or download under way, cancelled when the person presses Cancel.</summary>
    CancellationTokenSource? _operation;

    /// <summary>The person said stop, as opposed to the service shutting down.</summary>
    bool _cancelledByPerson;

    CancellationToken BeginOperation()
    {
        // Each operation gets a fresh source linked to _stop, so shutdown cancels it too.
        _operation?.Dispose();

        _cancelledByPerson = false;
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);

        return _operation.Token;
    }

    /// <summary>Mark the operation as ended, returning whether the person cancelled it rather than Taltenor shutting down.</summary>
    bool EndOperation()
    {
        // Cancel can come from the person or from Dispose through the linked _stop token. Only the
        // first counts, so shutdown closes no window and logs no cancel.
        var cancelled = _cancelledByPerson && !_stop.IsCancellationRequested;
        _operation?.Dispose();
        _operation = null;
        _cancelledByPerson = false;
        return cancelled;
    }

    /// <summary>The person pressed Cancel. Check and download stop.</summary>
    void CancelByPerson()
    {
        var operation = _operation;

        // Only while a check or download is running.
        if (operation is null || State is not (UpdateService.Phase.Checking or UpdateService.Phase.Downloading))
            return;

        Log.App($"update: Cancel pressed while {State}");
        _cancelledByPerson = true;
        operation.Cancel();
    }

    void Relaunch(UpdateOffer offer)
    {
        // The version installed now must not be handed to the updater again on quit.
        if (InstallsOnQuit?.Version == offer.Version) InstallsOnQuit = null;
        State = UpdateService.Phase.Relaunching;

        try
        {
            _engine.ApplyOnExitAndRelaunch(offer);
        }
        catch (Exception ex)
        {
            // PendingRelaunch is already cleared, so a failed start drops the offer until the next
            // check.
            State = UpdateService.Phase.Idle;
            Log.App("update: could not start the updater: " + Log.Describe(ex));
            _presenter?.ShowError(new UpdateError(UpdateErrorKind.InstallFailed, ex.GetType().Name));
            return;
        }

        Log.App($"update: the updater waits for Taltenor to quit, then installs {offer.Version} and starts it");
        RequestQuit?.Invoke();
    }

    void ArmTimer()
    {
        if (_timer == null || _lastCheck is not { } last) return;
        var wait = last + CheckInterval - _time.GetUtcNow();
        // Timer.Change rejects negative times other than infinite, so an overdue check is clamped
        // to fire at once.
        _timer.Change(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, Timeout.InfiniteTimeSpan);
    }

    void OnTimer()
    {
        if (_stop.IsCancellationRequested) return;

        // Not yet due: wait for the rest of the interval.
        if (_lastCheck is { } previous && _time.GetUtcNow() < previous + CheckInterval)
        {
            ArmTimer();
            return;
        }

        if (State is not UpdateService.Phase.Idle)
        {
            // Busy offering or downloading; look again later, rather than hammering.
            _lastCheck = _time.GetUtcNow();
            ArmTimer();
            return;
        }

        _ = CheckAsync(userInitiated: false);
    }

    void OnUi(Action action)
    {
        // Runs inline when already on the UI context. Otherwise the action is queued and runs
        // later.
        if (_ui == null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public void Dispose()
    {
        // Cancelled before disposal so running work ends as a shutdown, not a person's cancel.
        _stop.Cancel();
        _timer?.Dispose();
        _operation?.Dispose();
        _stop.Dispose();
    }
}
