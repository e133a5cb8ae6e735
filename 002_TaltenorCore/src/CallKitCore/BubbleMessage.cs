/*
 * Holds one chat message shown as a bubble and builds the short localized text that stands for it
 * in the bubble.
 */
using System;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public sealed record BubbleMessage
{
    public required string Id { get; init; }
    public required string Body { get; init; }
    public required DateTimeOffset SentAt { get; init; }
    public string? AttachmentName { get; init; }
    public int? PictureCount { get; init; }
    public bool Figma { get; init; }

    /// <summary>
    /// The order of checks decides the text: Figma wins, then any picture count (zero included),
    /// then an attachment name, and Body only when none of these is set.
    /// </summary>
    public string PillText(Localization l)
    {
        if (Figma)
        {
            return l["chat.attachment.figmaPill"];
        }

        if (PictureCount is int count)
        {
            return l.FormatCount("chat.attachment.pillPictures", count);
        }

        return AttachmentName is string name
            ? l.Format("chat.attachment.pill", name)
            : Body;
    }
}
