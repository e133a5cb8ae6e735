namespace Taltenor.Core.CallKitCore;

/// <summary>
/// One moment worth saying out loud about, tagged so the announcer can say the
/// right thing for the kind of moment it is.
/// </summary>
public sealed record RecordingAnnouncement(int Id, RecordingAnnouncement.AnnouncementKind Kind)
{
    /// <summary>Which kind of moment is announced. Every moment gets its own id.</summary>
    public enum AnnouncementKind
    {
        /// <summary>Recording began because the person pressed.</summary>
        Started,
        /// <summary>Recording began without anyone asking.</summary>
        StartedAutomatically,
        /// <summary>Recording ended.</summary>
        Stopped,
    }
}
