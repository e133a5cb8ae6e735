namespace Taltenor.Core.Devices;

/// <summary>
/// The one client-side device-selection rule the lesson binds: a saved selection that vanished
/// resolves to the system default before anything is read, and a read that failed on a vanished
/// selection is re-issued once after clearing that selection. Pure, so the rule is tested directly and both
/// platforms turn the same answer into the same control.
/// </summary>
public static class DeviceRecovery
{
    /// <summary>
    /// The selection resolved against the sources that exist right now. A rebuilt room usually
    /// carries new device ids, so a stale id is normal, not an error.
    /// </summary>
    public static Resolution Resolve(string? selected, IReadOnlyList<string> available) =>
        selected is null ? new Resolution.SystemDefault()
        : available.Contains(selected, StringComparer.Ordinal) ? new Resolution.Selected(selected)
        : new Resolution.SelectionGone(selected);

    /// <summary>
    /// What to do when acquiring a stream failed. Clear-and-retry happens at most once: unbounded
    /// retry is what turns a quiet clear into a reconnect storm.
    /// </summary>
    public static Recovery RecoveryFor(string? selected, IReadOnlyList<string> available, bool hasRetried) =>
        hasRetried ? (Recovery)new Recovery.ReportFailure()
        : selected is null ? new Recovery.RetrySameDevice()
        : available.Contains(selected, StringComparer.Ordinal) ? new Recovery.RetrySameDevice()
        : new Recovery.ClearSelectionAndRetry(selected);

    /// <summary>The selection to actually use this time.</summary>
    public abstract record Resolution
    {
        /// <summary>
        /// The private constructor means only the nested records can derive, so these three cases
        /// are the full set a caller must handle.
        /// </summary>
        private Resolution()
        {
        }

        /// <summary>
        /// Ids are compared ordinally, so an id that differs only in letter case counts as gone.
        /// </summary>
        public sealed record Selected(string DeviceId) : Resolution;

        public sealed record SystemDefault : Resolution;

        /// <summary>
        /// Was carries the stale id so the caller can clear exactly that saved value.
        /// </summary>
        public sealed record SelectionGone(string Was) : Resolution;
    }

    public abstract record Recovery
    {
        /// <summary>
        /// Closed the same way as Resolution.
        /// </summary>
        private Recovery()
        {
        }

        /// <summary>The read failed with no selection in play, or with one that still exists: transient, safe to try again.</summary>
        public sealed record RetrySameDevice : Recovery;

        /// <summary>Clear the (vanished) saved selection and re-issue the read once.</summary>
        public sealed record ClearSelectionAndRetry(string Was) : Recovery;

        /// <summary>
        /// Reached whenever hasRetried is true, whatever the selection, so a second failure is
        /// reported rather than retried.
        /// </summary>
        public sealed record ReportFailure : Recovery;
    }
}
