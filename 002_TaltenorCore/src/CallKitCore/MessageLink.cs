using System;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// A link found in a message's text, at a known place in it. The text is
/// what the message says; the URL is the address the link is followed to.
/// </summary>
public sealed record MessageLink
{
    /// <summary>
    /// Where the link's text begins in the message.
    /// </summary>
    public required int Start { get; init; }

    /// <summary>
    /// Its length in the message.
    /// </summary>
    public required int Length { get; init; }

    /// <summary>
    /// The text the link covers, as the message has it.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// The address it is followed to, absolute.
    /// </summary>
    public required string Url { get; init; }

    /// <summary>
    /// The scheme of the address, read from the address rather than from the
    /// message's text.
    /// </summary>
    public string Scheme => this.Url[..this.Url.IndexOf(':')];

    /// <summary>
    /// The address as a <see cref="Uri"/>.
    /// </summary>
    public Uri ToUri() => new(this.Url, UriKind.Absolute);
}
