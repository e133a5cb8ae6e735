namespace Taltenor.Core.App;

/// <summary>
/// The login item's enabled state, read from the approved-state registration value. Pure bytes in,
/// decision out: the item is switched off when the lowest bit of the first byte is set.
/// </summary>
public static class LoginItemStatus
{
    /// <remarks>
    /// An absent or empty value means <b>not switched off</b>.
    /// </remarks>
    public static bool IsSwitchedOff(byte[]? approvedState) =>
        approvedState is { Length: > 0 } bytes && (bytes[0] & 0b0000_0001) == 0b0000_0001;

    /// <summary>
    /// An unregistered item is never enabled, whatever the approved-state bytes say. For example, a
    /// first byte of 0x03 means switched off, and 0x02 does not.
    /// </summary>
    public static bool IsEnabled(bool registered, byte[]? approvedState) =>
        registered && !IsSwitchedOff(approvedState);

    /// <summary>The <b>one state</b> worded <i>Denied</i>: registered, but switched off.</summary>
    /// <remarks>
    /// <b>Not <c>!IsEnabled</c></b>: an item that is not registered yet is a third state, not denied.
    /// </remarks>
    public static bool IsDenied(bool registered, byte[]? approvedState) =>
        registered && IsSwitchedOff(approvedState);
}
