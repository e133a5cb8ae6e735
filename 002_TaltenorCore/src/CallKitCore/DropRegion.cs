namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Where a file drag entered the meeting window.
/// </summary>
public enum DropRegion
{
    /// <summary>The main call window.</summary>
    CallWindow,

    /// <summary>The chat panel.</summary>
    ChatPanel,

    /// <summary>The floating PiP window.</summary>
    Floating,
}
