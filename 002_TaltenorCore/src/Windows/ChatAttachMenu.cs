using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Menu of the attachment button in the bar below the chat, with the sources this session
/// offers.
/// </summary>
public static class ChatAttachMenu
{
    /// <summary>
    /// The menu entries. From computer and image are always there; workspace files, Google, Figma
    /// and the scheduled meeting only where the session offers them. Figma without a workspace
    /// stays listed as unavailable, with the reason.
    /// </summary>
    public static IReadOnlyList<TaltenorMenuItem> Items(CallSession session, Localization l, Actions actions)
    {
        // These two entries always come first. The order of the adds below is the menu order.
        var items = new List<TaltenorMenuItem>
        {
            TaltenorMenuItem.Command(l["chat.attachment.menu.fromComputer"],
                new TaltenorMenuImage.Named(Pictures.UploadFromComputer), actions.OnFromComputer),
            TaltenorMenuItem.Command(l["chat.attachment.menu.image"],
                new TaltenorMenuImage.Named(Pictures.Image), actions.OnImage),
        };
        if (session.CanAttachWorkspaceFiles)
            items.Add(TaltenorMenuItem.Command(l["chat.attachment.menu.workspaceFiles"],
                new TaltenorMenuImage.Named(Pictures.WorkspaceFiles), actions.OnWorkspaceFiles));
        // Google Docs and Google Drive only while the picker is available
        if (session.GooglePickerAvailable)
        {
            // Both entries share one handler, and each lambda passes its own source.
            items.Add(TaltenorMenuItem.Command(l["chat.attachment.menu.googleDocs"],
                new TaltenorMenuImage.Named(Pictures.GoogleDocs), () => actions.OnGoogle(GoogleImportSource.Docs)));
            items.Add(TaltenorMenuItem.Command(l["chat.attachment.menu.googleDrive"],
                new TaltenorMenuImage.Named(Pictures.GoogleDrive), () => actions.OnGoogle(GoogleImportSource.Drive)));
        }
        if (session.FigmaAvailable)
        {
            // Without a workspace this source stays listed as unavailable, saying why
            var figma = l["chat.attachment.menu.figma"];
            var figmaPicture = new TaltenorMenuImage.Named(Pictures.Figma);
            // A member workspace is required for a runnable Figma entry. The same test gates the
            // scheduled meeting entry below.
            if (session.MemberWorkspaceId is not null)
                items.Add(TaltenorMenuItem.Command(figma, figmaPicture, actions.OnFigma));
            else
            {
                // A signed-in user without a workspace sees the members-only reason. Anyone
                // without an account is told one is needed.
                var reason = session.HasAccount() ? l["chat.attachment.menu.figmaMembersOnly"] : l["chat.attachment.menu.figmaNeedsAccount"];
                items.Add(new TaltenorMenuItem.Unavailable(figma, figmaPicture,
                    reason));
            }
        }
        if (session.MemberWorkspaceId is not null)
            items.Add(TaltenorMenuItem.Command(l["chat.attachment.menu.scheduledMeeting"],
                new TaltenorMenuImage.Named(Pictures.ScheduledMeeting), actions.OnScheduledMeeting));
        return items;
    }

    /// <summary>
    /// The hint line of the menu, naming the direct upload size limit.
    /// </summary>
    public static string LimitHint(Localization l) => l.Format("chat.attachment.limitHint",
        FileSizeText.String(26214400L, l.FormattingCulture));

    /// <summary>
    /// Every handler must be supplied, even for entries the session hides.
    /// </summary>
    public sealed record Actions(
        Action OnFromComputer,
        Action OnImage,
        Action OnWorkspaceFiles,
        Action<GoogleImportSource> OnGoogle,
        Action OnFigma,
        Action OnScheduledMeeting);

    // Image keys of the menu entries, and the side of their tile.
    public static class Pictures
    {
        public const double TileSide = 28;

        public const string UploadFromComputer = "attach.uploadFromComputer";
        public const string Image = "attach.image";
        public const string WorkspaceFiles = "attach.workspaceFiles";
        public const string GoogleDocs = "attach.googleDocs";
        public const string GoogleDrive = "attach.googleDrive";
        public const string Figma = "attach.figma";
        public const string ScheduledMeeting = "attach.scheduledMeeting";
    }
}
