using Taltenor.Core.Preferences;
using Taltenor.Core.Updates;
using Xunit;

namespace Taltenor.Tests.CoreUi;

/// <summary>
/// The engine always offers 2.0.0 against 1.0.0. Each test has its own defaults file, so a skipped
/// version does not leak between tests.
/// </summary>
public class UpdateServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("taltenor-updates").FullName;
    private readonly Engine _engine = new();
    private readonly Presenter _presenter = new();

    private UpdateService Service() => new(_engine, _presenter, new TaltenorDefaults(Path.Combine(_folder, "defaults.json")));

    [Fact]
    public async Task A_skipped_version_is_not_offered_again_unless_the_person_asks()
    {
        using var service = Service();
        _presenter.Answer = new UpdateAnswer(UpdateChoice.SkipThisVersion, false);

        // The person skips 2.0.0. The background check then offers nothing, and only a
        // user-initiated check offers it again.
        await service.CheckAsync(userInitiated: true);
        await service.CheckAsync(userInitiated: false);

        Assert.Equal("2.0.0", service.SkippedVersion);
        Assert.Equal(1, _presenter.Offers);
        await service.CheckAsync(userInitiated: true);
        Assert.Equal(2, _presenter.Offers);
        // Skipping never downloads.
        Assert.Equal(0, _engine.Downloads);
    }

    [Fact]
    public async Task A_badly_signed_download_is_reported_and_nothing_is_installed()
    {
        using var service = Service();
        // The download fails verification, so the error is shown, the service returns to Idle and
        // nothing is applied.
        _engine.Failure = new UpdateVerificationException("signed by someone else");

        await service.CheckAsync(userInitiated: true);

        Assert.Equal(UpdateErrorKind.VerificationFailed, _presenter.Error?.Kind);
        Assert.Equal(UpdateService.Phase.Idle, service.State);
        Assert.Equal(0, _engine.Applied);
    }

    [Fact]
    public async Task An_update_found_during_a_meeting_waits_for_it_to_end()
    {
        using var service = Service();
        var inCall = true;
        // Read at check time, so flipping inCall later changes the answer.
        service.IsCallInProgress = () => inCall;

        await service.CheckAsync(userInitiated: false);
        Assert.Equal(0, _presenter.Offers);
        Assert.Equal("2.0.0", service.HeldOffer?.Version);

        inCall = false;
        // The held offer is shown synchronously, with no await needed.
        service.CallDidEnd();
        Assert.Equal(1, _presenter.Offers);
    }

    [Fact]
    public void The_offer_window_lists_the_release_notes_and_installs_by_default()
    {
        // A heading marker is stripped. "-" and "*" both make bullets, and the blank line yields
        // no block.
        var offer = new UpdateOffer("2.0.0", "# What's new\n- Faster joins\n* Quieter rooms\n\nThanks!", 1000);

        var window = UpdateWindowContent.Available(new Localization(AppLanguage.En), offer, "1.0.0");

        Assert.Equal(
            [new ReleaseNotesBlock("What's new", false), new ReleaseNotesBlock("Faster joins", true),
             new ReleaseNotesBlock("Quieter rooms", true), new ReleaseNotesBlock("Thanks!", false)],
            window.Notes);
        Assert.Equal(UpdateAction.Install, window.DefaultButton?.Action);
        Assert.Equal(UpdateAction.RemindLater, window.CloseAction);
        Assert.True(window.IsResizable);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private sealed class Engine : IUpdateEngine
    {
        public Exception? Failure;
        public int Downloads, Applied;
        public bool IsInstalled => true;
        public string CurrentVersion => "1.0.0";
        public Task<UpdateOffer?> CheckAsync(CancellationToken token) => Task.FromResult<UpdateOffer?>(new UpdateOffer("2.0.0", "- Faster joins", 1000));

        public Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken token)
        {
            Downloads++;
            return Failure is null ? Task.CompletedTask : Task.FromException(Failure);
        }

        public void ApplyOnExit(UpdateOffer offer) => Applied++;
        public void ApplyOnExitAndRelaunch(UpdateOffer offer) => Applied++;
    }

    private sealed class Presenter : IUpdatePresenter
    {
        /// <summary>
        /// Install by default, so tests that leave Answer alone go on to download.
        /// </summary>
        public UpdateAnswer Answer = new(UpdateChoice.Install, false);
        public int Offers;
        public UpdateError? Error;
        public event Action? CancelRequested;
        public void Close() { }
        public void BringToFront() { }
        public void ShowChecking() { }
        public void ShowUpToDate(string version) { }
        public void ShowError(UpdateError error) => Error = error;
        public void ShowProgress(UpdateOffer offer, int percent) { }

        public Task<UpdateAnswer> ShowUpdateAvailableAsync(UpdateOffer offer, string currentVersion, bool userInitiated, bool automaticallyUpdates)
        {
            Offers++;
            return Task.FromResult(Answer);
        }

        /// <summary>
        /// Always Later, so nothing is applied on the ready step.
        /// </summary>
        public Task<ReadyChoice> ShowReadyToInstallAsync(UpdateOffer offer) => Task.FromResult(ReadyChoice.Later);
    }
}
