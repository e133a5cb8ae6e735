namespace Taltenor.Core.Windows;

/// <summary>Where the floating panel can dock, in the order <see cref="SnapAnchors.AllCases"/> lists them.</summary>
public enum SnapAnchor { TopLeft, TopCentre, TopRight, BottomLeft, BottomCentre, BottomRight }

/// <summary>A page of the workspace sidebar.</summary>
public enum SidebarPage
{
    /// <summary>
    /// Home aliases Rooms and carries the same value, and a default SidebarPage is Rooms. A switch
    /// can name only one of them.
    /// </summary>
    Rooms, Meetings, Transcripts, Assistant, Statistics, WhatsUp, WorkspaceSettings, InvitePeople,

    /// <summary>The rooms page, the sidebar's home.</summary>
    Home = Rooms,
}

/// <summary>The plan badge a sidebar page wears.</summary>
public enum SidebarPageBadge { None, Ultra, Beta }

/// <summary>Where my knock on a locked room stands.</summary>
public enum RoomKnockState { Sending, Waiting, Unanswered, Admitted, Denied }

/// <summary>Where a recording summary is shown.</summary>
public enum RecordingSummaryVariant { Floating, Standard, Expanded, CallActiveRec, Overlay }

/// <summary>On which side of its button the recording island opens.</summary>
public enum RecordingIslandSide { Above, Bottom, Leading, Trailing }

/// <summary>A room action that failed.</summary>
public enum RoomActionFailure { Pin, Unpin, MeetingLoad }

/// <summary>How a call is shown: in the window, or in the floating panel.</summary>
public enum CallViewMode
{
    /// <summary>
    /// Main aliases Window; they are one value, not two modes.
    /// </summary>
    Window, FloatingPanel,

    /// <summary>The main window.</summary>
    Main = Window,
}

/// <summary>How a Figma card's status line reads.</summary>
public enum FigmaLineTone { Warning, Subtle, Muted }

/// <summary>What the Figma popover offers.</summary>
public enum FigmaPopoverState
{
    /// <summary>
    /// Connect and Paste alias these members, so a switch can name either spelling but not both.
    /// </summary>
    Unknown, NeedsConnection, Connected,

    /// <summary>Not connected: the popover offers to connect.</summary>
    Connect = NeedsConnection,

    /// <summary>Connected: the popover takes pasted links.</summary>
    Paste = Connected,
}

/// <summary>What an edit of the Figma link field was.</summary>
public enum FigmaFieldInput
{
    /// <summary>
    /// Typing and Paste alias Typed and PastedLinks; PastedOther has no alias.
    /// </summary>
    Typed, PastedOther, PastedLinks,
    Typing = Typed,
    Paste = PastedLinks,
}
