namespace Taltenor.Core.Drawing;

/// <summary>One screen share a contextual action can press on: enough to stage a frame						and, when nobody can answer, the frame kept for exactly this.</summary>
/// <param name="SharerIdentity">The participant sharing it; also who is asked.</param>
/// <param name="Body">The caption typed beside the plain shot.</param>
/// <param name="Backup">Our own last frame of the share, for a source that would go						silent for a meeting; <c>null</c> for one nobody in the room shares.</param>
public sealed record ScreenshotTarget(
    string ShareId,
    string SharerIdentity,
    bool IsOwn,
    string Body,
    Func<Task<byte[]>>? Backup);
