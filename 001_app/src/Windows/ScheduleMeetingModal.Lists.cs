using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

internal static partial class ScheduleMeetingModal
{
    private sealed partial class MeetingTimeField
    {
        /// <summary>
        /// The clock button's list: every quarter hour of the day under the field, the current time
        /// selected and in view. Picking one sets the field and closes the list.
        /// </summary>
        private void OpenList()
        {
            var list = new ListView
            {
                ItemsSource = ScheduleMeetingForm.QuarterHours,
                SelectionMode = ListViewSelectionMode.Single,
                MaxHeight = 240,
                Width = 140,
            };
            AutomationProperties.SetName(list, _l["scheduledMeetings.form.startTime"]);
            // A typed time that is not one of the list's values matches nothing. The list then
            // opens with no selection and is not scrolled.
            list.SelectedItem = ScheduleMeetingForm.QuarterHours.FirstOrDefault(time => time == _form.Time);
            var flyout = Popover(list);
            list.SelectionChanged += (_, _) =>
            {
                // This is attached after the initial selection, so opening the list does not count
                // as a pick. A pick equal to the current time leaves the list open.
                if (list.SelectedItem is not string time || time == _form.Time) return;
                Set(time);
                flyout.Hide();
            };
            flyout.Opened += (_, _) =>
            {
                // The ring stays on while the list is open, even though the text box has lost
                // focus to it.
                ShowFocus(_focus, true);
                if (list.SelectedItem is { } selected) list.ScrollIntoView(selected, ScrollIntoViewAlignment.Leading);
            };
            // On close the ring follows whether the text box still has focus.
            flyout.Closed += (_, _) => ShowFocus(_focus, _field.FocusState != FocusState.Unfocused);
            flyout.ShowAt(this);
        }
    }

    private sealed partial class InviteeField
    {
        /// <summary>
        /// One suggested member under the field: their avatar, name and email, the keyboard's current pick
        /// highlighted. Clicking adds them as an invitee.
        /// </summary>
        private FrameworkElement Suggestion(WorkspaceMemberSummary member, bool active)
        {
            var user = member.User;
            // A blank or whitespace name falls back to the email. The email line below is then
            // skipped, so the address does not show twice.
            var name = string.IsNullOrWhiteSpace(user.Name) ? user.Email : user.Name!;
            var row = new PlainButton
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            var face = new Grid { Padding = new Thickness(10, 6, 10, 6), ColumnSpacing = 8 };
            face.Children.Add(new ContinuousRectangle
            {
                Radius = 8,
                Margin = new Thickness(-10, -6, -10, -6),
                Fill = WebPaint.Brush(active ? Tokens.Colors.Hover : Web.Hairline(0)),
            });
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var avatar = new Viewbox { Width = 24, Height = 24, Child = new WebAvatar(name, status: null) };
            face.Children.Add(avatar);
            var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            words.Children.Add(WebSurfaces.Text(name, MacFace.Ui, 13, Web.Ink, 500));
            if (name != user.Email) words.Children.Add(WebSurfaces.Text(user.Email, MacFace.Ui, 12, Web.InkSubtle));
            Grid.SetColumn(words, 1);
            face.Children.Add(words);
            row.Content = face;
            AutomationProperties.SetName(row, name);
            AutomationProperties.SetItemStatus(row, user.Email);
            row.Click += (_, _) =>
            {
                // Adds the member, then rebuilds the chips and suggestions so the member leaves
                // the suggestions before the form hears of the change.
                _list.Add(member);
                Refresh();
                Changed?.Invoke();
            };
            return row;
        }
    }
}
