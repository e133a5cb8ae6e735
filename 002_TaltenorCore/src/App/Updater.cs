// Updater.cs — the auto-update boundary (Apple: Sparkle 2.x, Info.plist keys
// SUFeedURL / SUPublicEDKey).

namespace Taltenor.Core.App;

public interface IUpdater
{
    bool IsAvailable { get; }

    /// <summary>
    /// Starts a check through the platform updater, Sparkle 2.x on Apple.
    /// </summary>
    void CheckForUpdates();
}
