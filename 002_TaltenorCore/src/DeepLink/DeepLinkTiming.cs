namespace Taltenor.Core.DeepLink;

/// <summary>
/// When a deep link is acted on: at once, or once the session settles.
/// </summary>
public enum DeepLinkTiming
{
    /// <summary>
    /// Only HoldUntilSessionSettles waits; Follow acts on the link immediately.
    /// </summary>
    Follow,
    HoldUntilSessionSettles,
}
