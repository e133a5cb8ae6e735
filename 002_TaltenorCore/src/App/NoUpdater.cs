namespace Taltenor.Core.App;

/// <summary>
/// An updater for hosts that have none.
///
/// <para>
/// <b>It drops the call, on purpose</b>: there is nothing to update <i>to</i>.
/// </para>
/// </summary>
public sealed class NoUpdater : IUpdater
{
    /// <summary>
    /// Reporting false makes the menu show the "updates unavailable" wording.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Intentionally empty.
    /// </summary>
    public void CheckForUpdates()
    {
    }
}
