/*
 * Carries a participant's identity, display name and screen-share publications into
 * ScreenShare.Shares.
 */
namespace Taltenor.Core.Sharing;

public sealed record ShareSource(string Identity, string Name, IReadOnlyList<SharePublication> ScreenShareTracks);
