/*
 * Turns a chat's messages and its in-flight uploads into one list of thread rows. Each message
 * becomes a row as it is, and each upload gets a placeholder message so it can sit in the thread
 * before it is sent. Uploads sharing a gallery id collapse into a single row that carries the
 * whole group.
 */
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows;

/// <summary>
/// Identity for one row of the thread: a sent message, or the upload still
/// in flight that will become one.
/// </summary>
public sealed record ChatThreadRow(
    ChatMessage Message, FileUploadCoordinator.PendingUpload? Upload = null,
    IReadOnlyList<FileUploadCoordinator.PendingUpload>? PendingGallery = null)
{
    public string Id => Message.Id;
    /// <summary>True for a single upload or a gallery still being uploaded.</summary>
    public bool IsPending => Upload is not null || PendingGallery is not null;

    /// <summary>
    /// Reads the messages and upload rows from the session and hands them to the overload below.
    /// </summary>
    public static IReadOnlyList<ChatThreadRow> Rows(CallSession session) =>
        Rows(session.Chat.Messages, session.Uploads.Rows);

    public static IReadOnlyList<ChatThreadRow> Rows(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<FileUploadCoordinator.PendingUpload> uploads)
    {
        List<ChatThreadRow> rows = [.. messages.Select(message => new ChatThreadRow(message))];
        List<ChatThreadRow> pending = [];
        var groups = new Dictionary<string, List<FileUploadCoordinator.PendingUpload>>(StringComparer.Ordinal);
        var groupOrder = new List<string>();
        // Uploads sharing a gallery id become one row, in the order the galleries first appear.
        foreach (FileUploadCoordinator.PendingUpload upload in uploads)
        {
            if (upload.GalleryId is { } gallery)
            {
                // The first upload seen with a given gallery id fixes that gallery's place in the
                // order.
                if (!groups.TryGetValue(gallery, out List<FileUploadCoordinator.PendingUpload>? members))
                {
                    groupOrder.Add(gallery);
                    groups[gallery] = members = [];
                }
                members.Add(upload);
            }
            else
            {
                // A lone upload's placeholder reuses the upload id for both the message and its
                // attachment, with an empty body.
                pending.Add(new ChatThreadRow(
                    new ChatMessage
                    {
                        Id = upload.Id,
                        AuthorIdentity = upload.AuthorIdentity,
                        Body = "",
                        CreatedAt = upload.CreatedAt,
                        Attachment = new ChatAttachment
                        {
                            Id = upload.Id,
                            Name = upload.File.Name,
                            MimeType = upload.File.MimeType,
                            SizeBytes = upload.File.SizeBytes,
                        },
                    },
                    Upload: upload));
            }
        }
        foreach (string gallery in groupOrder)
        {
            List<FileUploadCoordinator.PendingUpload> members = groups[gallery];
            // Every listed gallery has at least one member, so members[0] exists. For gallery "g1"
            // the row id is "temp-g1", and it takes its author and time from that first member.
            pending.Add(new ChatThreadRow(
                new ChatMessage
                {
                    Id = $"temp-{gallery}",
                    AuthorIdentity = members[0].AuthorIdentity,
                    Body = "",
                    CreatedAt = members[0].CreatedAt,
                },
                PendingGallery: members));
        }
        // With no pending rows, the messages come back in their given order and are not sorted.
        // OrderBy is stable, so on equal CreatedAt messages stay ahead of pending rows.
        return pending.Count == 0 ? rows : [.. rows.Concat(pending).OrderBy(row => row.Message.CreatedAt)];
    }
}
