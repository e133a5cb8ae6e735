using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>
/// The form opened from "Scheduled meetings" / "Schedule meeting" /
/// "Edit scheduled meeting".
/// <para>
/// Shaped from a traced macOS window checked against the native source:
/// native/apps/macos/Taltenor/Modals/ScheduleMeetingModal.swift.
/// </para>
/// </summary>
internal static partial class ScheduleMeetingModal
{
    public static readonly WindowsWords SelectedWord =
        new("windowsApp.controls.selected", "Selected");

    /// <remarks>
    /// One modal with two faces, as macOS: the footer swaps its leading actions when the
    /// form opens into the delete question, and nothing else moves. 464 is the field width.
    /// </remarks>
    private const double FooterWidth = 464;

    /// <summary>
    /// A null meeting opens the create form; any other opens the edit form with delete. clock
    /// defaults to local now, and it is asked again at each save, so "today" and validation use the
    /// moment of the click.
    /// </summary>
    public static WebModal Make(
        Localization l,
        ScheduledMeetingsModel model,
        ScheduledMeeting? meeting,
        string? currentUserId,
        Action? onClose,
        Action<ScheduledMeeting>? onScheduled = null,
        Func<DateTimeOffset>? clock = null)
    {
        var now = clock ?? (() => DateTimeOffset.Now);
        var form = new ScheduleMeetingForm(meeting, now());

        var modal = new WebModal(
            meeting is null ? l["scheduledMeetings.form.newTitle"] : l["scheduledMeetings.form.editTitle"],
            localization: l);
        if (onClose is not null) modal.CloseRequested += onClose;

        // MARK: The body

        var body = new StackPanel { Spacing = 18 };

        var name = new WebInput { Text = form.Name };
        body.Children.Add(name);

        var startsLabel = Label();
        var date = new MeetingDateField(form, l, now);
        var time = new MeetingTimeField(form, l);
        var zone = WebSurfaces.Text("", MacFace.Ui, 12, Web.InkMuted, 400);
        zone.HorizontalAlignment = HorizontalAlignment.Left;
        var startError = ErrorLine(Web.DangerText, wraps: false);

        // macOS "dateTimeGrid" (content width 464): the time column is FIXED at 132,
        // the date column takes what is left. Each field is one rounded 44 pt rectangle,
        // borderless when rested, with a 2 pt accent ring when focused.
        var dateTime = new Grid { ColumnSpacing = 8 };
        dateTime.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dateTime.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
        dateTime.Children.Add(date);
        Grid.SetColumn(time, 1);
        dateTime.Children.Add(time);

        body.Children.Add(Group(startsLabel, dateTime, zone, startError));

        var accessLabel = Label();
        var access = new WebSegmentedControl<bool>(
        [
            (false, l["scheduledMeetings.form.accessLink"]),
            (true, l["scheduledMeetings.form.accessMembers"]),
        ], form.MembersOnly, l["scheduledMeetings.form.access"]);
        body.Children.Add(Group(accessLabel, access));

        var inviteLabel = Label();
        // Suggestions leave out the meeting's organiser, or for a new meeting the current user.
        var invitees = new InviteeField(form.Invitees, [meeting?.OrganizerId ?? currentUserId ?? ""], l)
        {
            Members = model.Members,
        };
        var outsiders = ErrorLine(Web.WarningText, wraps: true);
        body.Children.Add(Group(inviteLabel, invitees, outsiders));

        var formError = ErrorLine(Web.DangerText, wraps: true);
        body.Children.Add(formError);

        var deleteNote = WebSurfaces.Text("", MacFace.Ui, 12, Web.InkMuted, 400);
        deleteNote.HorizontalAlignment = HorizontalAlignment.Left;
        body.Children.Add(deleteNote);

        modal.Body.Children.Add(body);

        // MARK: The footer - the edit footer is ONE row in a 464-pt element

        var cancel = new WebButton { Variant = WebButtonVariant.Secondary };
        cancel.Pressed += modal.RequestClose;
        var save = new WebButton { Localization = l };
        var deleteAsk = new DangerSoftButton();
        var deleteConfirm = new WebButton { Variant = WebButtonVariant.Danger, Localization = l };
        var keep = new WebButton { Variant = WebButtonVariant.Ghost };
        var leading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        // Only an existing meeting can be deleted, so only the edit form gets the leading delete
        // group. Refresh still fills leading in create mode, but it is never shown there.
        if (meeting is null)
        {
            modal.SetFooter(cancel, save);
        }
        else
        {
            var editFooter = new EditFooter(leading, cancel, save) { Width = FooterWidth };
            modal.SetFooter(editFooter);
        }

        // MARK: Behaviour

        name.TextChanged += text =>
        {
            form.Name = text;
            form.NameError = null;
            Refresh();
        };
        name.Submitted += Save;
        save.Pressed += Save;
        date.Changed += () => { form.StartError = null; Refresh(); };
        time.Changed += () => { form.StartError = null; Refresh(); };
        access.SelectionChanged += value => { form.MembersOnly = value; Refresh(); };
        invitees.Changed += () => Refresh();
        deleteAsk.Click += (_, _) => { form.IsConfirmingDelete = true; Refresh(); };
        keep.Pressed += () => { form.IsConfirmingDelete = false; Refresh(); };
        deleteConfirm.Pressed += DeleteConfirmed;

        // The handler removes itself, so members load once even if the modal is loaded again.
        modal.Loaded += OnLoaded;

        void OnLoaded(object sender, RoutedEventArgs args)
        {
            modal.Loaded -= OnLoaded;
            // The task is discarded: the form opens at once and the pool redraws when members
            // arrive.
            _ = LoadMembersAsync();
        }

        async Task LoadMembersAsync()
        {
            // macOS `.task { await model.loadMembersIfNeeded() }` - best effort.
            await model.LoadMembersIfNeededAsync();
            invitees.Members = model.Members; // Redraws the attendee pool.
        }

        // Redraw sets text only and Refresh sets state. A language change runs both.
        void Redraw()
        {
            modal.UpdateHeader(
                meeting is null ? l["scheduledMeetings.form.newTitle"] : l["scheduledMeetings.form.editTitle"]);
            name.Label = l["scheduledMeetings.form.name"];
            startsLabel.Text = l["scheduledMeetings.form.starts"];
            zone.Text = l.Format("scheduledMeetings.form.zoneTime",
                MeetingTime.City(null));
            accessLabel.Text = l["scheduledMeetings.form.access"];
            inviteLabel.Text = l["scheduledMeetings.form.invite"];
            deleteNote.Text = l["scheduledMeetings.form.deleteNote"];
            cancel.Title = l["common.cancel"];
            save.Title = meeting is null
                ? l["scheduledMeetings.form.schedule"]
                : l["scheduledMeetings.form.save"];
            deleteAsk.Title = l["scheduledMeetings.form.delete"];
            deleteConfirm.Title = l["scheduledMeetings.form.deleteConfirm"];
            keep.Title = l["scheduledMeetings.form.keep"];
            date.Redraw();
            time.Redraw();
            invitees.Redraw();
        }

        // Every control's state is derived from form here. Call it after any change to form.
        void Refresh()
        {
            var busy = form.IsBusy;
            name.ErrorText = form.NameError;
            SetLine(startError, form.StartError);
            SetLine(outsiders, form.Outsiders > 0
                ? l.FormatCount("scheduledMeetings.form.outsiderWarning", form.Outsiders)
                : null);
            SetLine(formError, form.FormError);
            deleteNote.Visibility = form.IsConfirmingDelete ? Visibility.Visible : Visibility.Collapsed;

            name.IsEnabled = !busy;
            date.IsEnabled = !busy;
            time.IsEnabled = !busy;
            access.IsHitTestVisible = !busy;
            invitees.IsEnabled = !busy;

            // The leading group is rebuilt on every refresh. While the delete question is open it
            // holds confirm and keep; otherwise it holds the delete button.
            leading.Children.Clear();
            if (form.IsConfirmingDelete)
            {
                leading.Children.Add(deleteConfirm);
                leading.Children.Add(keep);
            }
            else
            {
                leading.Children.Add(deleteAsk);
            }
            deleteConfirm.IsLoading = form.IsDeleting;
            // Keep stays usable until the delete request is actually in flight.
            keep.IsEnabled = !form.IsDeleting;
            deleteAsk.IsEnabled = !busy;

            // Cancel and save are collapsed during the delete question. EditFooter lays out only
            // visible trailing children, so the footer then holds the leading group alone on one
            // row.
            var showMain = form.IsConfirmingDelete ? Visibility.Collapsed : Visibility.Visible;
            cancel.Visibility = showMain;
            save.Visibility = showMain;
            cancel.IsEnabled = !busy;
            save.IsLoading = form.IsSaving;
            // An edit that changes nothing cannot be saved.
            save.IsEnabled = !busy && (meeting is null || form.IsDirty);

            // No default button is set. Enter saves only through the name field's Submitted.
            modal.DefaultButton = null;
            modal.IsBusy = busy;
        }

        // async void, so every failure is caught below. A failed validation only redraws the
        // errors and never enters the busy state. IsSaving is set and drawn before the await, so
        // the save button and the name field are disabled and Save cannot start twice.
        async void Save()
        {
            if (!form.Validate(now(), l)) { Refresh(); return; }
            form.FormError = null;
            form.IsSaving = true;
            Refresh();
            try
            {
                if (meeting is not null)
                {
                    // An edit identical to what was opened sends nothing and closes.
                    var request = form.UpdateRequest();
                    // An edit that produces an empty request closes without a call.
                    if (!request.IsEmpty)
                    {
                        await model.UpdateAsync(meeting.Id, request);
                    }
                    // Saving is cleared and drawn before the close request, so the modal is not
                    // busy when it closes.
                    form.IsSaving = false;
                    Refresh();
                    modal.RequestClose();
                }
                else
                {
                    var created = await model.CreateAsync(form.CreateRequest(l));
                    form.IsSaving = false;
                    Refresh();
                    modal.RequestClose();
                    // The new meeting is reported after the close request.
                    onScheduled?.Invoke(created);
                }
            }
            catch (Exception error)
            {
                form.SaveFailed(error, l);
                form.IsSaving = false;
                Refresh();
            }
        }

        async void DeleteConfirmed()
        {
            // Delete is only reachable from the edit footer. The guard keeps a create form from
            // issuing a delete.
            if (meeting is null) return;
            form.IsDeleting = true;
            Refresh();
            try
            {
                await model.DeleteAsync(meeting.Id);
                form.IsDeleting = false;
                Refresh();
                modal.RequestClose();
            }
            catch (Exception error)
            {
                // API errors get their own text; anything else shows the generic message.
                form.FormError = error is APIError
                    ? ScheduleMeetingForm.ErrorText(error, l)
                    : l["scheduledMeetings.form.errorGeneric"];
                form.IsDeleting = false;
                Refresh();
            }
        }

        // The first Redraw and Refresh run before the language is followed, so the modal is
        // complete when it first shows.
        Redraw();
        Refresh();
        LocalizationEnvironment.Follow(modal, l, () => { Redraw(); Refresh(); });
        return modal;
    }

    // MARK: Pieces

    private static TextBlock Label()
    {
        var line = WebSurfaces.Text("", MacFace.Ui, 13, Web.InkSubtle, 400);
        line.HorizontalAlignment = HorizontalAlignment.Left;
        return line;
    }

    /// <remarks>A validation or save error is a live region, collapsed (nothing occupies
    /// the row) until there is one.</remarks>
    private static TextBlock ErrorLine(TaltenorColor colour, bool wraps)
    {
        var line = WebSurfaces.Text("", MacFace.Ui, 12, colour, 400, wrap: wraps);
        line.HorizontalAlignment = HorizontalAlignment.Left;
        LiveRegion.Set(line, AutomationLiveSetting.Polite);
        line.Visibility = Visibility.Collapsed;
        return line;
    }

    /// <summary>
    /// null collapses the line. Any other text, even an empty one, shows it.
    /// </summary>
    private static void SetLine(TextBlock line, string? text)
    {
        line.Text = text ?? "";
        line.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static StackPanel Group(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 7 };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <remarks>
    /// ScheduleMeetingModal.swift <c>FieldChrome</c> / <c>ShowFocus</c>.
    /// </remarks>
    internal static (Grid Box, ContinuousRectangle Focus) FieldChrome(
        UIElement content, double height = 44, Thickness? padding = null)
    {
        // Layer order: fill, hairline, content, then the ring on top. The ring's zero stroke keeps
        // it hidden until ShowFocus.
        var box = new Grid { MinHeight = height };
        box.Children.Add(new ContinuousRectangle { Radius = 14, Fill = WebPaint.Brush(Tokens.Colors.Bg) });
        box.Children.Add(WebSurfaces.Hairline(0.1, 14));
        var inner = new Grid { Padding = padding ?? new Thickness(14, 0, 14, 0) };
        inner.Children.Add(content);
        box.Children.Add(inner);
        var focus = new ContinuousRectangle
        {
            Radius = 14,
            Stroke = WebPaint.Brush(Tokens.Colors.Accent),
            StrokeThickness = 0,
        };
        box.Children.Add(focus);
        return (box, focus);
    }

    /// <summary>
    /// Focused shows a 2 pt ring, unfocused none. The ring's size never changes, so nothing moves.
    /// </summary>
    internal static void ShowFocus(ContinuousRectangle focus, bool focused) =>
        focus.StrokeThickness = focused ? 2 : 0;

    /// <summary>
    /// A plain flyout below its target - no extra panel chrome around the content.
    /// </summary>
    internal static Flyout Popover(UIElement content) =>
        new() { Content = content, Placement = FlyoutPlacementMode.Bottom };

    /// <summary>
    /// Edit-mode footer: the delete action leading, cancel / save trailing, in one row when
    /// they fit.
    /// </summary>
    /// <remarks>
    /// <para>
    /// WebModal.swift <c>ActionFooter.updateLayout</c> one-row tier: <c>16 +
    /// sum(actions) + count*8</c> against the footer width. When it does not fit, the leading
    /// action keeps its full row at the top and the trailing actions drop to a second row beneath.
    /// </para>
    /// <para>
    /// Children: leading, cancel, save. Width is driven from outside (the modal's fixed element);
    /// MeasureOverride only reports the height.
    /// </para>
    /// </remarks>
    private sealed class EditFooter : Panel
    {
        private const double Lead = 16; // macOS ActionFooter.sideWidth (one-row tier)
        private const double Gap = 8;   // macOS ActionFooter.spacing

        public EditFooter(FrameworkElement leading, FrameworkElement cancel, FrameworkElement save)
        {
            Children.Add(leading);
            Children.Add(cancel);
            Children.Add(save);
        }

        /// <summary>
        /// The cancel / save pair at the trailing end - only the visible ones.
        /// </summary>
        private List<UIElement> Trailing =>
            Children.Skip(1).Where(child => child.Visibility == Visibility.Visible).ToList();

        /// <summary>
        /// One row fits when 16 + leading + each visible trailing action plus 8 is at most the
        /// width. Example: leading 120, cancel 80, save 90 gives 16 + 120 + 88 + 98 = 322, which
        /// fits in 464.
        /// </summary>
        private bool FitsOneRow(double width)
        {
            var trailing = Trailing;
            var content = Children[0].DesiredSize.Width
                + trailing.Sum(child => child.DesiredSize.Width + Gap);
            return Lead + content <= width;
        }

        protected override Size MeasureOverride(Size available)
        {
            foreach (UIElement child in Children)
            {
                // Children are measured unconstrained, so DesiredSize is their natural width,
                // which the fit test relies on.
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }
            var height0 = Children[0].DesiredSize.Height;
            var trailing = Trailing;
            var trailingHeight = trailing.Count == 0 ? 0 : trailing.Max(child => child.DesiredSize.Height);
            // The fit test uses the Width set by the modal, not the available size. No visible
            // trailing action always means one row. Two rows are the leading height plus 8 plus
            // the tallest trailing action.
            var total = FitsOneRow(Width) || trailing.Count == 0
                ? Math.Max(height0, trailingHeight)
                : height0 + Gap + trailingHeight;
            return new Size(Width, total);
        }

        protected override Size ArrangeOverride(Size final)
        {
            var leading = Children[0];
            var trailing = Trailing;
            var oneRow = FitsOneRow(final.Width) || trailing.Count == 0;

            // One-row tier: the leading action takes the full height at its desired width.
            // When the row cannot hold both kinds of action the leading keeps its own height at
            // the top; the trailing actions drop to a second row below.
            var titleHeight = oneRow ? final.Height : leading.DesiredSize.Height;
            // The leading group always starts 16 in from the left at its natural width.
            leading.Arrange(new Rect(Lead, 0, leading.DesiredSize.Width, titleHeight));

            var actionTop = oneRow ? 0 : leading.DesiredSize.Height + Gap;
            // On two rows the trailing actions take the height left below the leading row and the
            // gap.
            var actionHeight = final.Height - actionTop;
            // The trailing run ends at the footer's trailing edge.
            var x = final.Width - trailing.Sum(child => child.DesiredSize.Width + Gap) + Gap;
            foreach (var child in trailing)
            {
                child.Arrange(new Rect(x, actionTop, child.DesiredSize.Width, actionHeight));
                x += child.DesiredSize.Width + Gap;
            }
            return final;
        }
    }

    /// <summary>
    /// The date field: rounded rest and value 14 pt with a small leading calendar mark; a click
    /// opens a month grid of days from today.
    /// </summary>
    private sealed class MeetingDateField : PlainButton
    {
        private readonly ScheduleMeetingForm _form;
        private readonly Localization _l;
        private readonly Func<DateTimeOffset> _now;
        private readonly TextBlock _text;
        private readonly ContinuousRectangle _focus;
        private Flyout? _flyout;

        public MeetingDateField(ScheduleMeetingForm form, Localization l, Func<DateTimeOffset> now)
        {
            _form = form;
            _l = l;
            _now = now;

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The calendar mark is presentation only - its own automation node is not exposed, or
            // NVDA reads it as an additional "graphic" before the button's own listed name.
            var mark = IconView.Create(TaltenorIcon.Calendar, 13, Web.InkMuted);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            var markFrame = new Grid { Width = 16 };
            markFrame.Children.Add(mark);
            AutomationProperties.SetAccessibilityView(markFrame, AccessibilityView.Raw);
            row.Children.Add(markFrame);
            _text = WebSurfaces.Text("", MacFace.Ui, 14, Web.Ink, 400);
            _text.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAccessibilityView(_text, AccessibilityView.Raw);
            row.Children.Add(_text);

            var (box, focus) = FieldChrome(row);
            _focus = focus;
            box.Height = 44;
            Content = box;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;

            GotFocus += (_, _) => ShowFocus(_focus, true);
            // The ring stays while the calendar flyout holds focus.
            LostFocus += (_, _) => ShowFocus(_focus, _flyout?.IsOpen == true);
            Click += (_, _) => Open();
            Redraw();
        }

        public event Action? Changed;

        public void Redraw()
        {
            // The day is wrapped at zero offset and formatted in UTC, so the shown day is the
            // stored day and is not shifted by the local zone.
            var text = MeetingTime.DateField(
                new DateTimeOffset(_form.Day, TimeSpan.Zero), _l.FormattingCulture, TimeZoneInfo.Utc);
            _text.Text = text;
            AutomationProperties.SetName(this, $"{_l["scheduledMeetings.form.starts"]}, {text}");
            AutomationProperties.SetHelpText(this, _l["scheduledMeetings.form.chooseDate"]);
        }

        /// <summary>
        /// Builds a new calendar on each open, seeded from the form's day. The calendar uses the
        /// formatting culture's language and first weekday.
        /// </summary>
        private void Open()
        {
            // No past dates: the grid starts today.
            var calendar = new CalendarView
            {
                SelectionMode = CalendarViewSelectionMode.Single,
                MinDate = new DateTimeOffset(_form.Today(_now()), TimeSpan.Zero),
                Language = MeetingTime.Locale(_l.FormattingCulture).Name,
                FirstDayOfWeek = (global::Windows.Globalization.DayOfWeek)(int)MeetingTime.Locale(_l.FormattingCulture).DateTimeFormat.FirstDayOfWeek,
            };
            AutomationProperties.SetName(calendar, _l["scheduledMeetings.form.chooseDate"]);
            calendar.SelectedDates.Add(new DateTimeOffset(_form.Day, TimeSpan.Zero));
            calendar.SetDisplayDate(new DateTimeOffset(_form.Day, TimeSpan.Zero));

            var flyout = Popover(calendar);
            calendar.SelectedDatesChanged += (_, args) =>
            {
                // Clicking the selected date again removes it and adds nothing. That is ignored,
                // and the day is kept.
                if (args.AddedDates.Count == 0) return;
                // Only the date part is kept.
                _form.Day = args.AddedDates[0].Date;
                Redraw();
                Changed?.Invoke();
                flyout.Hide();
            };
            flyout.Opened += (_, _) => ShowFocus(_focus, true);
            flyout.Closed += (_, _) => ShowFocus(_focus, FocusState != FocusState.Unfocused);
            // Kept so LostFocus can tell that focus moved into this flyout.
            _flyout = flyout;
            flyout.ShowAt(this);
        }
    }

    /// <summary>
    /// The time field: a native editable TextBox (no roller) with a leading clock button that
    /// opens the locale half-hour list. Typing commits on Enter or when focus leaves, never per
    /// keystroke.
    /// </summary>
    private sealed partial class MeetingTimeField : Grid
    {
        private readonly ScheduleMeetingForm _form;
        private readonly Localization _l;
        private readonly LineTextBox _field;
        private readonly PlainButton _clock = new();
        private readonly ContinuousRectangle _focus;
        /// <summary>
        /// The last value reported through Changed. Commits that land on it update the form
        /// silently.
        /// </summary>
        private string _committed;

        public MeetingTimeField(ScheduleMeetingForm form, Localization l)
        {
            _form = form;
            _l = l;
            _committed = form.Time;

            // The leading clock is a button that opens the half-hour list; the field value reads
            // at full-strength ink.
            var row = new Grid { ColumnSpacing = 10, VerticalAlignment = VerticalAlignment.Stretch };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var clock = IconView.Create(TaltenorIcon.Clock, 13, Web.InkMuted);
            _clock.Content = clock;
            _clock.Width = 13;
            _clock.Height = 13;
            _clock.Margin = new Thickness(1, 0, 1, 0);
            _clock.VerticalAlignment = VerticalAlignment.Center;
            _clock.Click += (_, _) => OpenList();
            row.Children.Add(_clock);

            // The top pad places Nunito's cap band where macOS draws it in the 44 pt field
            // (macOS cap inset).
            var (lineHeight, capInset) = TaltenorFont.MacLine(MacFace.Ui, 14);
            // Padding sets the top so the text's cap band lands where macOS draws it in the 44 pt
            // field. It changes with the font metrics, not with the field.
            _field = new LineTextBox
            {
                Style = (Style)Application.Current.Resources["WebInputTextBox"],
                Text = form.Time,
                FontFamily = TaltenorFont.Family,
                FontSize = 14,
                Foreground = WebPaint.Brush(Web.Ink),
                Padding = new Thickness(0, ((44 - lineHeight) / 2) + capInset - TaltenorFont.NunitoAscent(14), 0, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            // The accessible frame is the one text line, centred in the field, not the whole box.
            _field.AccessibleFrame = () => new Rect(
                0, (_field.ActualHeight - lineHeight) / 2, _field.ActualWidth, lineHeight);
            Grid.SetColumn(_field, 1);
            row.Children.Add(_field);

            var (box, focus) = FieldChrome(row);
            _focus = focus;
            box.Height = 44;
            Children.Add(box);

            // The field rests borderless and takes a 2 pt accent ring while focused - the ring
            // replaces the macOS 1pt border, and WinUI's own text focus
            // visual (which hugged the parent bounds) is suppressed by the control template.
            _field.GotFocus += (_, _) => ShowFocus(_focus, true);
            // Leaving the field commits what was typed. The flyout list sets the value itself.
            _field.LostFocus += (_, _) => { ShowFocus(_focus, false); Commit(); };
            _field.KeyDown += (_, args) =>
            {
                if (args.Key == VirtualKey.Enter)
                {
                    Commit();
                    // Enter is consumed here so it commits the time and goes no further.
                    args.Handled = true;
                }
            };
            Redraw();
        }

        public event Action? Changed;

        /// <summary>
        /// Hides the inherited member; it turns both the text box and the clock button on and off.
        /// </summary>
        public bool IsEnabled
        {
            get => _field.IsEnabled;
            set { _field.IsEnabled = value; _clock.IsEnabled = value; }
        }

        public void Redraw()
        {
            AutomationProperties.SetName(_clock, _l["scheduledMeetings.form.startTime"]);
            AutomationProperties.SetName(_field, _l["scheduledMeetings.form.startTime"]);
        }

        private void Commit()
        {
            var committed = ScheduleMeetingForm.CommitTime(_field.Text, _form.Time);
            Set(committed);
        }

        private void Set(string next)
        {
            _form.Time = next;
            // The box is rewritten only when it differs, so the box always shows what the form
            // holds.
            if (_field.Text != next) _field.Text = next;
            // The form is always updated, but Changed fires only when the value moved from the
            // last one reported.
            if (next == _committed) return;
            _committed = next;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The invitee field: a token field over the <see cref="InviteeList"/> - invitee chips sit
    /// inline with the typed text and suggestions drop below.
    /// </summary>
    /// <remarks>
    /// The chip sits 28pt tall with a 20pt avatar.
    /// </remarks>
    private sealed partial class InviteeField : StackPanel
    {
        private readonly InviteeList _list;
        private readonly Localization _l;
        private readonly FlowLayoutPanel _flow = new() { Spacing = 6 };
        private readonly Grid _queryBox;
        private readonly LineTextBox _query;
        private readonly TextBlock _placeholder;
        private readonly StackPanel _suggestions = new() { Padding = new Thickness(4) };
        private readonly Grid _suggestionBox = new();
        private readonly ContinuousRectangle _focus;
        private readonly TextBlock _hint;
        private bool _isFocused;
        /// <summary>
        /// Set while Refresh writes the list's query into the box, so that write is not fed back
        /// through Typed.
        /// </summary>
        private bool _writing;

        public InviteeField(
            List<InviteeChip> chips, IReadOnlyList<string> excludeUserIds, Localization l)
        {
            _list = new InviteeList(chips, excludeUserIds);
            _l = l;
            Spacing = 6;

            _query = new LineTextBox
            {
                Style = (Style)Application.Current.Resources["WebInputTextBox"],
                FontFamily = TaltenorFont.Family,
                FontSize = 14,
                Foreground = WebPaint.Brush(Web.Ink),
                // Inside the growing chip row the input is a 120pt item beside 28pt chips; it
                // keeps macOS's single textSize line height on the shared 28pt row.
                Width = 120,
                Height = 28,
            };
            var (lineHeight, capInset) = TaltenorFont.MacLine(MacFace.Ui, 14);
            _query.Padding = new Thickness(0, ((28 - lineHeight) / 2) + capInset - TaltenorFont.NunitoAscent(14), 0, 0);
            _placeholder = WebSurfaces.Placeholder("", 14);
            var queryBox = new Grid { Width = 120, Height = 28 };
            queryBox.Children.Add(_placeholder);
            queryBox.Children.Add(_query);
            _queryBox = queryBox;

            // The token field is inset 8pt; its chips take 6pt spacing between them and wrap
            // when the invitees do not fit one line. The ring draws on the box.
            var (box, focus) = FieldChrome(_flow, height: 44, padding: new Thickness(8, 7, 8, 7));
            _focus = focus;
            // A transparent background makes the empty parts of the box hit-testable, so a tap
            // anywhere focuses the query.
            box.Background = new SolidColorBrush(Colors.Transparent);
            // With no chips the whole box is the query's accessible frame; otherwise it is only
            // its text line.
            _query.AccessibleFrame = () => _list.Chips.Count == 0
                ? box.TransformToVisual(_query).TransformBounds(
                    new Rect(0, 0, box.ActualWidth, box.ActualHeight))
                : new Rect(
                    0, (_query.ActualHeight - lineHeight) / 2, _query.ActualWidth, lineHeight);
            box.Tapped += (_, _) => _query.Focus(FocusState.Programmatic);
            Children.Add(box);

            _suggestionBox.Children.Add(new ContinuousRectangle
            {
                Radius = 16,
                Fill = WebPaint.Brush(Tokens.Colors.Elevated),
                ShapeShadow = new ShadowSpec(Web.Shadow(0.45), 16, 0, 12),
            });
            _suggestionBox.Children.Add(_suggestions);
            _suggestionBox.Visibility = Visibility.Collapsed;
            Children.Add(_suggestionBox);

            _hint = WebSurfaces.Text("", MacFace.Ui, 12, Web.WarningText, 400);
            _hint.HorizontalAlignment = HorizontalAlignment.Left;
            LiveRegion.Set(_hint, AutomationLiveSetting.Polite);
            Children.Add(_hint);

            _query.GotFocus += (_, _) => { _isFocused = true; Refresh(); };
            _query.LostFocus += (_, _) => { _isFocused = false; Refresh(); };
            _query.TextChanged += (_, _) =>
            {
                if (_writing) return;
                var was = _list.Chips.Count;
                _list.Typed(_query.Text, _l);
                Refresh();
                // Typing can turn text into chips. Changed fires only when the chip count moved.
                if (_list.Chips.Count != was) Changed?.Invoke();
            };
            // Keyboard editing lives on the element that owns the keyboard - the single-line
            // textbox.
            _query.KeyDown += OnKey;
            Redraw();
            Refresh();
        }

        public event Action? Changed;

        public IReadOnlyList<WorkspaceMemberSummary> Members
        {
            get => _list.Members;
            set { _list.Members = value; Refresh(); }
        }

        public bool IsEnabled
        {
            get => _query.IsEnabled;
            set => _query.IsEnabled = value;
        }

        public void Redraw()
        {
            _placeholder.Text = _l["scheduledMeetings.form.invitePlaceholder"];
            AutomationProperties.SetName(_query, _l["scheduledMeetings.form.invite"]);
            AutomationProperties.SetName(_suggestionBox, _l["scheduledMeetings.form.suggestions"]);
            Refresh();
        }

        private void OnKey(object sender, KeyRoutedEventArgs args)
        {
            // Each list action reports whether it used the key. Unused keys fall through to the
            // text box, so Back still deletes typed text. Commit always reports used, so Enter is
            // always consumed.
            var handled = args.Key switch
            {
                VirtualKey.Back => _list.DeleteBackward(),
                VirtualKey.Enter => Commit(),
                VirtualKey.Up => _list.MoveUp(),
                VirtualKey.Down => _list.MoveDown(),
                VirtualKey.Escape => _list.Escape(),
                _ => false,
            };
            if (!handled) return;
            args.Handled = true;
            Refresh();
            // Only Back and Enter can change invitees. Arrows and Escape move the highlight or
            // close the list.
            if (args.Key == VirtualKey.Back || args.Key == VirtualKey.Enter)
            {
                Changed?.Invoke();
            }
        }

        private bool Commit()
        {
            _list.Commit(_l);
            return true;
        }

        private void Refresh()
        {
            // The caret goes to the end after the list rewrites the query.
            if (_query.Text != _list.Query)
            {
                _writing = true;
                _query.Text = _list.Query;
                _query.SelectionStart = _query.Text.Length;
                _writing = false;
            }
            _placeholder.Visibility = _list.Query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowFocus(_focus, _isFocused);

            // Chips, then the caret column - entering a new name happens at the caret.
            for (var i = _flow.Children.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(_flow.Children[i], _queryBox)) _flow.Children.RemoveAt(i);
            }
            if (!_flow.Children.Contains(_queryBox)) _flow.Children.Add(_queryBox);
            var at = 0;
            foreach (var chip in _list.Chips) _flow.Children.Insert(at++, Chip(chip));

            var suggestions = _list.Suggestions;
            _suggestions.Children.Clear();
            for (var i = 0; i < suggestions.Count; i++)
            {
                _suggestions.Children.Add(Suggestion(suggestions[i], i == _list.Active));
            }
            // Suggestions show only while the query has focus and there is at least one.
            _suggestionBox.Visibility = _isFocused && suggestions.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            _hint.Text = _list.Hint ?? "";
            _hint.Visibility = _list.Hint is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <remarks>
        /// The remove button is an 18pt frame whose accessible frame is the 7.5pt mark; the
        /// email shows as the chip's tooltip.
        /// </remarks>
        private FrameworkElement Chip(InviteeChip chip)
        {
            // A 28pt capsule; the 13pt label sits centred inside it.
            var capsule = new Grid { Height = 28 };
            capsule.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Tokens.Colors.Hover) });
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(4, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var avatarBox = new Viewbox
            {
                Width = 20,
                Height = 20,
                Child = new WebAvatar(chip.Label, status: null),
            };
            row.Children.Add(avatarBox);
            var label = WebSurfaces.Text(chip.Label, MacFace.Ui, 13, Web.Ink, 400);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);

            var remove = new PlainButton
            {
                Width = 18,
                Height = 18,
                AccessibleFrame = new Rect(5.25, 5.25, 7.5, 7.5),
            };
            var removeMark = IconView.Create(TaltenorIcon.Xmark, 9, Web.InkMuted);
            removeMark.HorizontalAlignment = HorizontalAlignment.Center;
            removeMark.VerticalAlignment = VerticalAlignment.Center;
            var removeBox = new Grid { Width = 18, Height = 18 };
            removeBox.Children.Add(removeMark);
            var removeCircle = new CircleShape();
            removeBox.Children.Add(removeCircle);
            _ = new FocusRing(remove, removeCircle, 9, Tokens.Colors.Accent);
            remove.Content = removeBox;
            // The glyph's own name as the automation id.
            AutomationProperties.SetAutomationId(remove, TaltenorIcons.Name(TaltenorIcon.Xmark));
            remove.HorizontalContentAlignment = HorizontalAlignment.Center;
            remove.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(remove, _l.Format("scheduledMeetings.form.removeInvitee", chip.Label));
            remove.Click += (_, _) => { _list.Remove(chip); Refresh(); Changed?.Invoke(); };
            row.Children.Add(remove);
            capsule.Children.Add(row);

            ToolTipService.SetToolTip(capsule, chip.Email);
            return capsule;
        }

        // The invitee field is native controls plus the row property model - no custom tree.
        protected override AutomationPeer? OnCreateAutomationPeer() => null;
    }

    /// <summary>
    /// The destructive soft button: a 14pt Nunito semibold content - leading trash mark and
    /// title - inside the medium-height, danger-tint control at 12 per cent rest and 18 per cent
    /// hovered, with a half-opacity danger outline, half opacity disabled. Hover, tab and
    /// keyboard activation route through <see cref="PlainButton"/>.
    /// </summary>
    private sealed class DangerSoftButton : PlainButton
    {
        private readonly ContinuousRectangle _fill = new() { Radius = WebControlSizes.Radius(WebControlSize.Md) };
        private readonly TextBlock _label;
        private readonly StackPanel _row;

        public DangerSoftButton()
        {
            var control = new Grid { Height = WebControlSizes.Height(WebControlSize.Md) };
            control.Children.Add(_fill);
            control.Children.Add(new ContinuousRectangle
            {
                Radius = WebControlSizes.Radius(WebControlSize.Md),
                Stroke = WebPaint.Brush(Tokens.Colors.Danger.Opacity(0.5)),
                StrokeThickness = 1,
            });

            // The content: the mark and the title at consistent spacing, padded 16pt each side.
            _row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(16, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var mark = IconView.Create(TaltenorIcon.Trash, 14, Web.DangerText);
            mark.VerticalAlignment = VerticalAlignment.Center;
            _row.Children.Add(mark);
            _label = WebSurfaces.Text("", MacFace.Ui, 14, Web.DangerText, 500);
            _label.VerticalAlignment = VerticalAlignment.Center;
            // The label is presentation for THIS node - the button names itself from its title.
            AutomationProperties.SetAccessibilityView(_label, AccessibilityView.Raw);
            _label.TextTrimming = TextTrimming.None;
            _row.Children.Add(_label);
            control.Children.Add(_row);

            var focus = new ContinuousRectangle();
            control.Children.Add(focus);
            _ = new FocusRing(
                this, focus, WebControlSizes.Radius(WebControlSize.Md), Tokens.Colors.Danger);

            Content = control;
            Height = WebControlSizes.Height(WebControlSize.Md);
            // Its own width, never the pane's width: it stands in the footer's leading group.
            HorizontalAlignment = HorizontalAlignment.Left;
            // Paints the initial rest state.
            OnStateChanged(false);
        }

        public string Title
        {
            get => _label.Text;
            // The title is also the button's accessible name, since the label is hidden from
            // automation.
            set { _label.Text = value; AutomationProperties.SetName(this, value); }
        }

        protected override void OnStateChanged(bool animate)
        {
            // The base class may call this before the fill exists.
            if (_fill is null) return;
            // 12 per cent tint at rest, 18 per cent when hovered and enabled. A disabled button
            // keeps the rest tint and dims only its content.
            _fill.SetFillColor(
                Tokens.Colors.Danger.Opacity(IsHovered && IsEnabled ? 0.18 : 0.12),
                seconds: 0);
            _row.Opacity = IsEnabled ? 1 : 0.5;
        }
    }
}
