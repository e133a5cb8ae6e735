using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// What a room looks like: camera picture, workspace name, logo, logo position.
/// <para>
/// Arrives under <c>branding</c> on a LiveKit grant.
/// </para>
/// </summary>
public sealed record CallBranding
{
    public string? CameraImageUrl { get; init; }
    public string? WorkspaceName { get; init; }
    public string? LogoUrl { get; init; }
    /// <summary>
    /// Unlike the other branding fields, this one must be set by every initializer.
    /// </summary>
    public required WatermarkPosition LogoPosition { get; init; }
}

/// <summary>
/// A LiveKit grant minted by the remote: the server url and token to connect with, plus what the caller may do
/// in the room.
/// </summary>
public sealed record LiveKitGrant
{
    public required string Token { get; init; }
    public required string Url { get; init; }
    public required string Identity { get; init; }
    public required string RoomId { get; init; }
    public required bool CanRecord { get; init; }
    public required bool CanLock { get; init; }
    public string? RecordingRequiresPlan { get; init; }
    /// <summary>
    /// Whether recording starts on its own; null when the remote did not say.
    /// </summary>
    public bool? AutoStartRecording { get; init; }
    public string? ChatToken { get; init; }
    public string? DisplayName { get; init; }
    public string? SharePath { get; init; }
    public CallBranding? Branding { get; init; }
    /// <summary>
    /// Whether the caller may browse and attach workspace files; null when the remote did not say.
    /// </summary>
    public bool? CanAttachWorkspaceFiles { get; init; }
    /// <summary>
    /// The workspace id this member may open as their own files, or null when none is available.
    /// </summary>
    public string? MemberWorkspaceId { get; init; }
    /// <summary>
    /// Whether the remote holds a Figma credential for the signed-in caller; null when the grant does not say.
    /// </summary>
    public bool? FigmaAvailable { get; init; }
    /// <summary>
    /// The remote's clock at grant mint time, epoch-milliseconds UTC.
    /// </summary>
    public double? ServerNow { get; init; }
    /// <summary>
    /// The workspace this call belongs to.
    /// </summary>
    public string? WorkspaceName { get; init; }

    /// <summary>
    /// LiveKit URL as an absolute URI.
    /// </summary>
    /// <remarks>
    /// Absent when the stored URL does not parse as an absolute URI.
    /// </remarks>
    [JsonIgnore]
    public Uri? ServerUrl => SwiftUrl.Absolute(Url);

    /// <summary>
    /// The credential for talking in a guest call's chat as the guest themselves.
    /// </summary>
    /// <remarks>
    /// Set only for a guest identity that carries a chat token and a share path of the form <c>/i/{code}</c>,
    /// where the code is non-empty and holds no further '/'; null otherwise.
    /// </remarks>
    [JsonIgnore]
    public GuestChatCredential? GuestChat
    {
        // This is derived on each read from Identity, ChatToken and SharePath. It is never stored,
        // and JsonIgnore keeps it out of the serialized grant.
        get
        {
            // All four checks must pass. The ordinal comparison keeps the culture from affecting
            // the prefix match.
            if (!LiveKitIdentity.IsGuest(this.Identity) || this.ChatToken is not { } token ||
                this.SharePath is not { } sharePath || !sharePath.StartsWith("/i/", StringComparison.Ordinal)) return null;
            // For example, "/i/abc" gives the code "abc".
            var code = sharePath.Substring("/i/".Length);
            // "/i/" leaves an empty code, and "/i/abc/x" leaves "abc/x". Both give null.
            if (code.Length == 0 || code.Contains('/')) return null;
            return new(code, token);
        }
    }

    /// <summary>
    /// A call's guest-chat credential: the share a token was minted for and the token itself.
    /// </summary>
    public sealed record GuestChatCredential(string Code, string Token);
}
