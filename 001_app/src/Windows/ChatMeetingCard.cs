/*
 * Builds a meeting card from a MeetingCard. A rounded elevated fill sits behind a padded stack
 * that holds a heading row (date tile beside the name and start line), an optional row of
 * overlapped invitee faces with a count, an optional download control and a collapsed failure
 * message. A cancelled card shows a cancelled label with a struck-through start and gets no
 * download button, so _download stays null for it. Clicking the button runs Download, which
 * disables the button while the session fetches the calendar file. If the fetch throws, Download
 * reveals the failure text, which is a polite live region.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.App.DesignSystem;
using MicrosoftUiMedia = Microsoft.UI.Xaml.Media;
using TALTENOR = Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>
/// A scheduled-meeting card: a 14 radius pane with 12 padding, the day tile beside the name and the start, the invited
/// faces with their count, and a control that downloads the meeting's calendar file. A cancelled card says so in place
/// and offers no download.
/// </summary>
public sealed class ChatMeetingCard : GroupGrid
{
    private readonly MeetingCard _card;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly CardDownloadButton? _download;
    private readonly TextBlock _failed;

    public ChatMeetingCard(MeetingCard card, CallSession session, Localization l)
    {
        _card = card;
        _session = session;
        _l = l;
        Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
        // The start is formatted once with the localization's culture. It is reused for the
        // visible line and for the card's automation name.
        string when = MeetingTime.Card(card.StartsAt, l.FormattingCulture);

        // Added before the stack, so it draws underneath as the card's background.
        Children.Add(new ContinuousRectangle { Radius = 14.0, CornerStyle = TALTENOR.RoundedCornerStyle.Circular, Fill = WebPaint.Brush(Tokens.Colors.Elevated) });
        StackPanel stack = new() { Padding = new Thickness(12.0) };

        Grid heading = new() { ColumnSpacing = 12.0 };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The Auto column sizes to the date tile, and this star column takes the remaining width
        // for the name and start line.
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        heading.Children.Add(new MeetingDateTile(card.StartsAt, l, true) { VerticalAlignment = VerticalAlignment.Top });
        StackPanel text = new() { Spacing = 3.0 };
        TextBlock name = WebSurfaces.Text(card.Name, MacFace.Ui, 14.0, Web.Ink, 600, true);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        text.Children.Add(name);
        // Created empty because one of the two branches below fills it, either as inline runs or
        // as plain text.
        TextBlock line = WebSurfaces.Text("", MacFace.Ui, 13.0, Web.Ink, 400);
        line.HorizontalAlignment = HorizontalAlignment.Left;
        if (card.Cancelled)
        {
            // A cancelled card gets three runs: the cancelled label in bold danger colour, a
            // separator, and the start struck through.
            line.Inlines.Add(new Run { Text = l["scheduledMeetings.card.cancelled"], Foreground = WebPaint.Brush(Web.DangerText), FontWeight = TaltenorFont.Weight(700) });
            line.Inlines.Add(new Run { Text = " · " });
            line.Inlines.Add(new Run { Text = when, TextDecorations = global::Windows.UI.Text.TextDecorations.Strikethrough });
        }
        else
        {
            line.Text = when;
        }
        text.Children.Add(line);
        Grid.SetColumn(text, 1);
        heading.Children.Add(text);
        stack.Children.Add(heading);

        // Only non-zero counts get this row. The pile draws one face per entry in Invitees, while
        // the text shows InvitedCount, so the two come from separate values.
        if (card.InvitedCount > 0)
        {
            StackPanel faces = new() { Orientation = Orientation.Horizontal, Spacing = 8.0, Margin = new Thickness(0.0, 10.0, 0.0, 0.0) };
            HiddenRow pile = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (MeetingCard.Invitee invitee in card.Invitees)
            {
                // The first face has no left margin. Each later face is pulled 6 left, so it
                // overlaps 6 of its predecessor's 22 width.
                Grid face = new() { Width = 22.0, Height = 22.0, Margin = new Thickness(pile.Children.Count == 0 ? 0.0 : -6.0, 0.0, 0.0, 0.0) };
                face.Children.Add(new CircleShape { Fill = WebPaint.Brush(Web.OverflowChip.OnLight(Tokens.Light.Hover)) });
                // The display name falls back to Initial, then to a single space, so the avatar
                // never gets a null name.
                WebAvatar avatar = new(
                    invitee.Name ?? invitee.Initial ?? " ",
                    AppEnvironment.ResolveAvatarUrl(invitee.AvatarUrl, null),
                    WebAvatarSize.Sm,
                    null,
                    1) {
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform { ScaleX = 0.9166666666666666, ScaleY = 0.9166666666666666 },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(-1.0),
                };
                // The avatar is kept out of the content and control views, so invitees are not
                // announced one by one.
                AutomationProperties.SetAccessibilityView(avatar, AccessibilityView.Raw);
                face.Children.Add(avatar);
                // A 2-thick ring in the card's own colour is drawn over each face, outlining it
                // where it overlaps its neighbour.
                face.Children.Add(new CircleShape { Stroke = WebPaint.Brush(Tokens.Colors.Elevated), StrokeThickness = 2.0 });
                pile.Children.Add(face);
            }
            faces.Children.Add(pile);
            TextBlock count = WebSurfaces.Text(l.FormatCount("scheduledMeetings.card.invited", card.InvitedCount), MacFace.Ui, 12.0, Web.InkSubtle, 400);
            count.VerticalAlignment = VerticalAlignment.Center;
            faces.Children.Add(count);
            stack.Children.Add(faces);
        }

        // Only a live meeting offers the calendar download.
        if (!card.Cancelled)
        {
            _download = new CardDownloadButton(l["scheduledMeetings.card.download"]) { Margin = new Thickness(0.0, 12.0, 0.0, 0.0) };
            _download.Click += (_, _) => Download();
            stack.Children.Add(_download);
        }
        // Built for every card, including cancelled ones, but stays collapsed until a download
        // fails.
        _failed = WebSurfaces.Text(l["scheduledMeetings.card.downloadFailed"], MacFace.Ui, 12.0, Web.DangerText, 400);
        _failed.HorizontalAlignment = HorizontalAlignment.Left;
        _failed.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
        _failed.Visibility = Visibility.Collapsed;
        LiveRegion.Set(_failed, AutomationLiveSetting.Polite);
        stack.Children.Add(_failed);

        Children.Add(stack);
        // The card's spoken name combines the meeting name with the same formatted start shown on
        // screen.
        AutomationProperties.SetName(this, l.Format("scheduledMeetings.card.label", card.Name, when));
    }

    /// <summary>
    /// The method is async void, so the catch below is the only place a failed download is handled.
    /// Any exception type shows the message. The button is re-enabled after success or failure
    /// because the catch does not rethrow.
    /// </summary>
    private async void Download()
    {
        // Clears the message from an earlier failed attempt before retrying.
        _failed.Visibility = Visibility.Collapsed;
        // Disabled while the fetch is pending, which blocks repeat clicks.
        if (_download is not null)
            _download.IsEnabled = false;
        try
        {
            await _session.DownloadMeetingIcsAsync(_card);
        }
        catch (Exception)
        {
            _failed.Visibility = Visibility.Visible;
        }
        if (_download is not null)
            _download.IsEnabled = true;
    }

    /// <summary>The card's own download row: download glyph and label over a 12 radius fill that changes on
    /// hover.</summary>
    private sealed class CardDownloadButton : PlainButton
    {
        /// <summary>
        /// The hover fill is passed through Web.OverflowChip.OnLight. The resting fill is the Hover
        /// token.
        /// </summary>
        private static readonly TaltenorColor HoverOnLight = new(0.858824, 0.843137, 0.815686, "#DBD7D0");
        private readonly ContinuousRectangle _fill = new() { Radius = 12.0, CornerStyle = TALTENOR.RoundedCornerStyle.Circular };

        public CardDownloadButton(string title)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Height = 36.0;
            // Layers, bottom to top: the fill, the centred glyph and label row, then the focus
            // ring.
            Grid layout = new() { Height = 36.0 };
            layout.Children.Add(_fill);
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8.0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            IconView glyph = IconView.Create(TaltenorIcon.Download, 13.0, Web.Ink);
            glyph.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(glyph);
            TextBlock label = WebSurfaces.Text(title, MacFace.Ui, 13.0, Web.Ink, 500);
            label.VerticalAlignment = VerticalAlignment.Center;
            // Hidden from automation because the button itself carries the title as its name, so
            // it is not read twice.
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            row.Children.Add(label);
            layout.Children.Add(row);
            ContinuousRectangle ring = new();
            layout.Children.Add(ring);
            // Constructed and not stored; it ties the ring shape to this button's focus.
            new FocusRing(this, ring, 12.0, Tokens.Colors.Accent);
            Content = layout;
            AutomationProperties.SetName(this, title);
            // Paints the resting fill, since no hover change has happened yet.
            OnStateChanged(false);
        }

        protected override void OnStateChanged(bool animate)
            => _fill?.SetFillColor(IsHovered ? Web.OverflowChip.OnLight(HoverOnLight) : Tokens.Colors.Hover);
    }
}
