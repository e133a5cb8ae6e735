using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.App;
using Taltenor.Core.Updates;
using Velopack;
using Velopack.Locators;

namespace Taltenor.App.Updates;

/// The update engine <see cref="UpdateService"/> runs on: Velopack, from the feed of this build's
/// architecture (<see cref="UpdateFeed"/>). A downloaded package is applied only once
/// <see cref="PackageSignature"/> has found it signed by the publisher that signed this build.
internal sealed class VelopackUpdateEngine(string feed) : IUpdateEngine
{
    private readonly UpdateManager _manager = new(feed);
    private UpdateInfo? _update;

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// When Velopack reports no version, the build's own marketing version is shown instead.
    /// </summary>
    public string CurrentVersion => _manager.CurrentVersion?.ToString() ?? BuildConfig.MarketingVersion;

    public async Task<UpdateOffer?> CheckAsync(CancellationToken token)
    {
        // The result of the latest check replaces the previous one, and a check that finds nothing
        // clears it. Offers from earlier checks are then refused by Pending.
        _update = await _manager.CheckForUpdatesAsync().WaitAsync(token);
        return _update?.TargetFullRelease is { } release
            ? new UpdateOffer(release.Version.ToString(), release.NotesMarkdown ?? "", release.Size)
            : null;
    }

    public async Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken token)
    {
        var update = Pending(offer);
        await _manager.DownloadUpdatesAsync(update, progress, token);
        // This is where Velopack stored the download. It is checked against the running build's
        // publisher before DownloadAsync completes.
        var package = Path.Combine(VelopackLocator.Current.PackagesDir!, update.TargetFullRelease.FileName);
        PackageSignature.Verify(package, Publisher());
    }

    public void ApplyOnExit(UpdateOffer offer) =>
        _manager.WaitExitThenApplyUpdates(Pending(offer).TargetFullRelease, silent: true, restart: false);

    public void ApplyOnExitAndRelaunch(UpdateOffer offer) =>
        _manager.WaitExitThenApplyUpdates(Pending(offer).TargetFullRelease, silent: true, restart: true);

    /// <summary>
    /// An offer is matched to the last check by version string, so an offer that check did not
    /// return is rejected.
    /// </summary>
    private UpdateInfo Pending(UpdateOffer offer) =>
        _update is { } update && update.TargetFullRelease.Version.ToString() == offer.Version
            ? update
            : throw new InvalidOperationException($"no update {offer.Version} was found by the last check");

    /// The subject of the certificate that signed the running executable: an update must carry the same one.
    private static string Publisher()
    {
        try
        {
            using X509Certificate2 own = new(X509Certificate.CreateFromSignedFile(Environment.ProcessPath!));
            return own.Subject;
        }
        catch (Exception e)
        {
            // Any failure to read the executable's certificate, an unsigned file included, becomes
            // an UpdateVerificationException.
            throw new UpdateVerificationException("this build is not signed, so no update can be trusted (" + e.GetType().Name + ")");
        }
    }
}
