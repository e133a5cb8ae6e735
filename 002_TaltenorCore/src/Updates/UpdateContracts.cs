namespace Taltenor.Core.Updates;

/// <summary>Checks for, downloads and installs a new version (the app's Velopack engine).</summary>
public interface IUpdateEngine
{
    /// <summary>False for a build that was not installed by the updater, which cannot update itself.</summary>
    bool IsInstalled { get; }

    string CurrentVersion { get; }

    /// <summary>The newer version on offer, or null when this one is the newest.</summary>
    Task<UpdateOffer?> CheckAsync(CancellationToken token);

    /// <summary>Downloads and verifies the offer, reporting whole percents; throws <see cref="UpdateVerificationException"/> on a bad signature.</summary>
    Task DownloadAsync(UpdateOffer offer, Action<int> progress, CancellationToken token);

    /// <summary>Installs the downloaded offer once the app has quit.</summary>
    void ApplyOnExit(UpdateOffer offer);

    /// <summary>Installs the downloaded offer once the app has quit, then starts it again.</summary>
    void ApplyOnExitAndRelaunch(UpdateOffer offer);
}

/// <summary>The update windows: shows each step and brings back the person's choices.</summary>
public interface IUpdatePresenter
{
    /// <summary>The person pressed Cancel while checking or downloading.</summary>
    event Action CancelRequested;

    void Close();
    void BringToFront();
    void ShowChecking();
    void ShowUpToDate(string version);
    void ShowError(UpdateError error);
    /// <summary>
    /// UpdateWindowContent.Downloading clamps percent to 0..100 and shows byte counts only when
    /// offer.SizeBytes is above zero.
    /// </summary>
    void ShowProgress(UpdateOffer offer, int percent);
    Task<UpdateAnswer> ShowUpdateAvailableAsync(UpdateOffer offer, string currentVersion, bool userInitiated, bool automaticallyUpdates);
    /// <summary>
    /// In the ready window's content, closing the window maps to UpdateAction.Later, not to
    /// installing.
    /// </summary>
    Task<ReadyChoice> ShowReadyToInstallAsync(UpdateOffer offer);
}

/// <summary>What the person chose on the "ready to install" window.</summary>
public enum ReadyChoice { InstallAndRelaunch, Later }

/// <summary>What the person chose on the "update available" window.</summary>
public enum UpdateChoice { Install, SkipThisVersion, RemindLater }

/// <summary>
/// This selects the error sentence. InstallFailed shares its sentence with any value outside the
/// other three.
/// </summary>
public enum UpdateErrorKind { CheckFailed, DownloadFailed, VerificationFailed, InstallFailed }

/// <summary>What a button (or closing) of an update window does.</summary>
public enum UpdateAction { Install, RemindLater, SkipThisVersion, Cancel, Ok, CancelUpdate, Later, InstallAndRelaunch }

/// <summary>
/// There is one kind per UpdateWindowContent factory: Available, Checking, Downloading, Ready,
/// UpToDate and Error.
/// </summary>
public enum UpdateWindowKind { Checking, Available, Downloading, Ready, UpToDate, Error }

/// <summary>The caption buttons an update window shows.</summary>
public enum UpdateCaptionButtons { None, CloseOnly, MinimiseClose, MinimiseCloseDisabled, MinimiseMaximiseClose }
