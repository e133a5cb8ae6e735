using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

// One message in the thread: an avatar column and a content column, 12px
// apart. Start rows get 12px top padding, an avatar and a name/time header;
// grouped continuation rows get 4px and leave the avatar gutter empty.
public sealed class ChatThreadLine : Grid
{
    /// <summary>
    /// Set once in the constructor, so a changed row needs a new line.
    /// </summary>
    private readonly ChatThreadRow _row;
    private readonly string _words;
    /// <summary>
    /// Read by LinePeer to choose between a childless custom element and a group.
    /// </summary>
    private readonly bool _hasControls;
    private readonly StackPanel _column = new();

    public ChatThreadLine(ChatThreadRow row, bool isGrouped, CallSession session, Localization l)
    {
        _row = row;
        var message = row.Message;
        var own = message.AuthorIdentity == session.Grant?.Identity;
        var author = session.AuthorName(message, l["common.someone"]);
        _words = ChatThreadText.AccessibilityText(row, author, l);
        _hasControls = ChatThreadText.HasControls(row);

        Padding = new Thickness(16, isGrouped ? 4 : 12, 16, 4);
        ColumnSpacing = 12;
        // Must stay at 32: LinePeer's bounds assume a 32 by 32 avatar cell at the padding corner.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Start rows get the author's avatar; grouped rows leave the gutter empty.
        if (!isGrouped)
        {
            var avatar = new WebAvatar(author, null, WebAvatarSize.Sm, null)
            {
                VerticalAlignment = VerticalAlignment.Top,
            };
            // Decorative: kept out of the automation tree.
            AutomationProperties.SetAccessibilityView(avatar, AccessibilityView.Raw);
            Children.Add(avatar);
        }

        if (!isGrouped)
        {
            // The name and timestamp header, 8px apart.
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            // Your own messages show the "you" label in place of your name; only the avatar uses
            // the author's name.
            var name = WebSurfaces.Text(own ? l["chat.you"] : author, MacFace.Ui, 14, Web.Ink, 500);
            var time = WebSurfaces.Text(
                ChatThreadText.Time(message.CreatedAt, l),
                MacFace.Ui, 12, Web.InkMuted, 400);
            // The timestamp is pushed down by the difference between the
            // name's and its own line height.
            time.VerticalAlignment = VerticalAlignment.Top;
            // Only the two font sizes decide this offset, so a size change in either Text call
            // must be mirrored here.
            var slotDelta = TaltenorFont.MacLine(MacFace.Ui, 14).Line
                - TaltenorFont.MacLine(MacFace.Ui, 12).Line;
            time.Margin = new Thickness(0, slotDelta, 0, 0);
            header.Children.Add(name);
            header.Children.Add(time);
            _column.Children.Add(header);
        }
        // Figma names win over the body: a message with both shows only the names.
        var figmaNames = ChatThreadText.FigmaNames(message);
        if (figmaNames is not null)
        {
            _column.Children.Add(ChatLinkText.FigmaNames(figmaNames));
        }
        else if (message.Body.Length > 0)
        {
            // The message body with its links made clickable.
            _column.Children.Add(ChatLinkText.Linkified(message.Body, false));
        }
        // Pending and posted galleries share one view; grouped rows flatten it.
        ChatGalleryView? gallery = null;
        // A pending gallery takes precedence over posted attachments, so an upload in progress
        // shows the local items.
        if (row.PendingGallery is { } pending)
            gallery = new ChatGalleryView(new ChatGalleryView.Source.Pending(pending), session, l);
        else if (message.Attachments is { } attachments)
            gallery = new ChatGalleryView(new ChatGalleryView.Source.Posted(attachments), session, l);
        if (gallery is not null)
        {
            if (isGrouped) gallery.FlattenGroup();
            _column.Children.Add(gallery);
        }
        else if (message.Attachment is { } attachment)
        {
            // The single attachment shows as an image only when it carries an image size, no
            // upload is running and its load has not failed. Otherwise it falls back to the file
            // row, which also shows upload progress.
            if (message.Attachment.Image is { } size
                && row.Upload is null
                && session.ChatImages.State(attachment.Id) != ChatImageStore.ImageState.Failed)
                _column.Children.Add(new ChatImageView(attachment, size, session, l));
            else
            {
                var fileRow = new ChatAttachmentRow(attachment, row.Upload, session, l);
                // In grouped rows the file row is read through the message itself.
                if (isGrouped) AutomationProperties.SetAccessibilityView(fileRow, AccessibilityView.Raw);
                _column.Children.Add(fileRow);
            }
        }
        // A full meeting card wins over the reference pill; a message with both shows only the
        // card.
        if (message.Meeting is { } meeting)
            _column.Children.Add(new ChatMeetingCard(meeting, session, l));
        else if (message.MeetingRef is { } meetingRef)
        {
            var pill = WebSurfaces.Text(
                l.Format("chat.attachment.pill", [meetingRef.Name]),
                MacFace.Ui, 14, Web.InkMuted, 400, italic: true);
            pill.HorizontalAlignment = HorizontalAlignment.Left;
            _column.Children.Add(pill);
        }
        // Always added, and always last in the column.
        _column.Children.Add(new FigmaMessageContent(message, own, session, l));

        SetColumn(_column, 1);
        Children.Add(_column);
        // The whole line reads as one labeled message.
        AutomationProperties.SetName(this, _words);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LinePeer(this);

    // Lines without controls are a custom element with no children; lines
    // with controls are a group that exposes them.
    private sealed class LinePeer(ChatThreadLine owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            owner._hasControls ? AutomationControlType.Group : AutomationControlType.Custom;

        protected override bool IsControlElementCore() => true;
        protected override string GetNameCore() => owner._words;

        /// <summary>
        /// The base may return null; an empty list keeps readers from seeing a missing collection.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() =>
            owner._hasControls ? base.GetChildrenCore() ?? [] : [];

        // The bounds cover the avatar cell and the visible content, not the
        // full row width.
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
        {
            if (AutomationFrames.Whole(owner) is not { } frame)
                return base.GetBoundingRectangleCore();
            var padding = owner.Padding;
            // The rectangle starts at the avatar cell even on grouped rows, where nothing is drawn
            // there.
            double left = padding.Left, top = padding.Top;
            double right = padding.Left + 32, bottom = top + 32;  // The fixed avatar cell.
            // Child offsets are relative to the column, so the column's own offset in the line is
            // added to each.
            var offset = owner._column.ActualOffset;
            foreach (var child in owner._column.Children.OfType<FrameworkElement>())
            {
                // Collapsed or zero-height children would stretch the bounds over nothing.
                if (child.Visibility != Visibility.Visible || child.ActualHeight <= 0) continue;
                var childOffset = child.ActualOffset;
                // Text and horizontal rows count with their desired width
                // rather than the full layout width.
                var width = child is TextBlock || child is RichTextBlock
                    or StackPanel { Orientation: Orientation.Horizontal }
                    ? child.DesiredSize.Width - child.Margin.Left - child.Margin.Right
                    : child.ActualWidth;
                // Width and height only ever grow, so the avatar cell is the smallest possible
                // result.
                right = Math.Max(right, offset.X + childOffset.X + width);
                bottom = Math.Max(bottom, offset.Y + childOffset.Y + child.ActualHeight);
            }
            return AccessibleBounds.Within(
                frame,
                owner,
                new global::Windows.Foundation.Rect(left, top, right - left, bottom - top));
        }
    }
}
