/*
 * A popover that lists the chat's scheduled meetings and posts a picked one's card through the
 * call session. The constructor builds the fixed parts once: the filled, shadowed shape, its
 * hairline border and the header with title and + button. Below them, `_content` is cleared and
 * refilled by Build whenever the model changes, a row is picked, or a post starts or fails. Build
 * reads the shared fields `_picked`, `_isPosting` and `_error` to decide which row is checked,
 * whether Post shows loading and whether an error line appears. Loading starts on Loaded, and the
 * results reach the popover through the model's PropertyChanged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Windows.System;
using Windows.UI;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

// A 400pt shadowed panel listing the user's scheduled meetings for the chat — each row a date
// tile, the shared meeting text and a selection ring, the picked one highlighted — beside
// "New meeting" (the +). Choosing a row picks it (announced to a screen reader as a selection
// item) and Post sends the picked meeting's card. Escape closes.
public sealed class ChatMeetingPopover : GroupGrid
{
    /// <summary>
    /// Holds IsLoading and Meetings, which Build reads on every rebuild.
    /// </summary>
    private readonly ScheduledMeetingsModel _model;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly Action _onClose;
    /// <summary>
    /// Meeting id the user chose, or null before any pick. It can go stale after a refresh, so code
    /// reads Selected instead of this field.
    /// </summary>
    private string? _picked;
    private bool _isPosting;
    /// <summary>
    /// Localized failure text shown under the Post button; Post clears it when a new attempt
    /// starts.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The only part that is rebuilt; the chrome and header above it are built once.
    /// </summary>
    private readonly Grid _content = new();

    public ChatMeetingPopover(
        ScheduledMeetingsModel model, CallSession session, Localization l,
        Action onNewMeeting, Action onClose)
    {
        _model = model;
        _session = session;
        _l = l;
        _onClose = onClose;
        Width = 400;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        // Two shapes with the same radius stack so their edges line up: the shadowed fill first,
        // then a stroke-only hairline drawn over it.
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Fill = WebPaint.Brush(Colors.Surface),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.45), 16, 0, 8),
        });
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Stroke = WebPaint.Brush(Web.Hairline(0.05)),
            StrokeThickness = 1,
        });
        var stack = new StackPanel();
        var header = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(16, 14, 16, 10),
        };
        // The star column gives the title the remaining width, and the auto column sizes to the +
        // button.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = WebSurfaces.Text(l["scheduledMeetings.chat.title"], MacFace.Ui, 15,
            Web.Ink, 600);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        header.Children.Add(title);
        var newButton = new MeetingPanelButton(TaltenorIcon.Plus) { Title = l["scheduledMeetings.list.new"] };
        newButton.Click += (_, _) => onNewMeeting();
        Grid.SetColumn(newButton, 1);
        header.Children.Add(newButton);
        stack.Children.Add(header);
        stack.Children.Add(_content);
        Children.Add(stack);
        AutomationProperties.SetName(this, l["scheduledMeetings.chat.title"]);
        KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape) return;
            // Marking Escape handled stops it from reaching outer handlers once the popover has
            // closed itself; other keys are left untouched.
            args.Handled = true;
            onClose();
        };
        // Build runs for every property change, whatever its name, so any model update redraws the
        // list.
        _model.PropertyChanged += OnModelChanged;
        // The returned task is discarded; the outcome shows up only through PropertyChanged and
        // the resulting Build.
        Loaded += (_, _) => _ = _model.LoadAsync();
        // Detaching stops a popover that has been removed from rebuilding on later model changes.
        Unloaded += (_, _) => _model.PropertyChanged -= OnModelChanged;
        // The first build shows whatever the model already holds, before LoadAsync reports
        // anything.
        Build();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args) => Build();

    // The picked meeting while it is still in the list, else the first one — so the
    // checked row, the Post button's enablement and the posted card always agree with what is
    // on screen even if the list refreshes under an open popover.
    private string? Selected => _picked is { } picked && _model.Meetings.Any(meeting => meeting.Id == picked)
        ? picked
        : _model.Meetings.FirstOrDefault()?.Id;

    private void Build()
    {
        _content.Children.Clear();
        var column = new StackPanel();
        // Loading wins over a non-empty list, so a refresh replaces the rows with the loading note
        // until it finishes.
        if (_model.IsLoading)
        {
            column.Children.Add(Note(_l["common.loading"]));
        }
        else if (_model.Meetings.Count == 0)
        {
            column.Children.Add(Note(_l["scheduledMeetings.chat.empty"]));
        }
        else
        {
            var rows = new StackPanel { Spacing = 2, Padding = new Thickness(8, 0, 8, 0) };
            foreach (var meeting in _model.Meetings)
            {
                // Each closure captures its own meeting. Picking stores the id and rebuilds so
                // rings, highlight and Post all follow it. For example, if the pick "b" is gone
                // after a refresh that leaves "a" and "c", Selected gives "a" and the first row is
                // checked.
                rows.Children.Add(new MeetingChoice(
                    meeting, isChecked: meeting.Id == Selected, _l, () => { _picked = meeting.Id; Build(); }));
            }
            var scroll = new ScrollViewer
            {
                Content = rows,
                MaxHeight = 316,
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            AutomationProperties.SetName(scroll, _l["scheduledMeetings.chat.choose"]);
            column.Children.Add(scroll);
            column.Children.Add(new Rectangle
            {
                Fill = WebPaint.Brush(Web.Hairline(0.06)),
                Height = 1,
                Margin = new Thickness(0, 8, 0, 0),
            });
            var post = new WebButton
            {
                Title = _l["scheduledMeetings.chat.post"],
                FillsWidth = true,
                IsLoading = _isPosting,
                Localization = _l,
                Margin = new Thickness(12),
            };
            post.IsEnabled = Selected is not null;
            post.Pressed += () =>
            {
                // Selected is read when the button is pressed, not when it is built, so the post
                // uses the list as it is at that moment.
                if (Selected is { } id) Post(id);
            };
            column.Children.Add(post);
        }
        // The error is added after whichever branch ran, so it stays visible even if the list
        // switches to loading or empty.
        if (_error is { } error)
        {
            var failure = WebSurfaces.Text(error, MacFace.Ui, 12, Web.DangerText, 400, true);
            failure.HorizontalAlignment = HorizontalAlignment.Left;
            failure.Margin = new Thickness(16, 0, 16, 14);
            // A polite live region lets a screen reader announce the failure without interrupting
            // what it is reading.
            LiveRegion.Set(failure, AutomationLiveSetting.Polite);
            column.Children.Add(failure);
        }
        _content.Children.Add(column);
    }

    private static TextBlock Note(string text)
    {
        var textBlock = WebSurfaces.Text(text, MacFace.Ui, 13, Web.InkMuted);
        textBlock.HorizontalAlignment = HorizontalAlignment.Left;
        textBlock.Margin = new Thickness(16, 4, 16, 18);
        return textBlock;
    }

    // Posts the meeting's card through the call session and closes on success; on failure the
    // popover stays open and shows the error.
    private async void Post(string meetingId)
    {
        // Rebuilding before the await shows the spinner and clears any old error while the request
        // is in flight.
        _error = null;
        _isPosting = true;
        Build();
        try
        {
            await _session.PostMeetingCardAsync(meetingId);
            _isPosting = false;
            // On success there is no rebuild; the close callback decides what happens to the
            // popover.
            _onClose();
        }
        catch (Exception)
        {
            _isPosting = false;
            // Every exception gives the same localized message, and its details are not shown.
            _error = _l["scheduledMeetings.chat.postFailed"];
            Build();
        }
    }

    // One pickable row: the date tile, the shared meeting text and a ring that thickens when
    // checked, announced as a selection item where a plain button would say nothing of the pick.
    private sealed partial class MeetingChoice : PlainButton
    {
        /// <summary>
        /// Fixed at construction. A new pick rebuilds the rows rather than updating this one.
        /// </summary>
        private readonly bool _isChecked;
        private readonly Action _pick;

        public MeetingChoice(ScheduledMeeting meeting, bool isChecked, Localization l, Action pick)
        {
            _isChecked = isChecked;
            _pick = pick;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            var content = new Grid();
            content.Children.Add(new ContinuousRectangle
            {
                Radius = 14,
                Fill = isChecked ? WebPaint.Brush(Colors.Hover) : null,
            });
            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new MeetingDateTile(meeting.StartsAt, l)
            {
                VerticalAlignment = VerticalAlignment.Center,
            });
            var text = new MeetingRowText(meeting, l) { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            var ring = new CircleShape
            {
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Stroke = WebPaint.Brush(isChecked ? Colors.Accent : Colors.Text.Disabled),
                StrokeThickness = isChecked ? 5 : 1.5,
            };
            Grid.SetColumn(ring, 2);
            row.Children.Add(ring);
            content.Children.Add(row);
            Content = content;
            // The accessible name reuses the row text's words, so a screen reader reads what is on
            // screen.
            AutomationProperties.SetName(this, text.Words);
            Click += (_, _) => pick();
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ChoicePeer(this);

        private sealed partial class ChoicePeer : ButtonAutomationPeer, ISelectionItemProvider
        {
            private MeetingChoice _owner;
            public ChoicePeer(MeetingChoice owner) : base(owner) => _owner = owner;

            /// <summary>
            /// Reports the state the row was built with; a pick rebuilds the rows, so new peers
            /// report the new state.
            /// </summary>
            public bool IsSelected => _owner._isChecked;
            /// <summary>
            /// No container is reported, so no parent list is announced for the item.
            /// </summary>
            public IRawElementProviderSimple? SelectionContainer => null;
            /// <summary>
            /// Choosing is one-of-many, so adding to the selection and selecting both just pick
            /// this row. Removing does nothing, because a pick is only ever replaced, never
            /// cleared.
            /// </summary>
            public void AddToSelection() => _owner._pick();
            public void RemoveFromSelection() { }
            public void Select() => _owner._pick();

            /// <summary>
            /// Adds the SelectionItem pattern on top of what the button peer already offers.
            /// </summary>
            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);

            /// <summary>
            /// With no children, the tile, text and ring are not exposed separately; the row's name
            /// carries their words.
            /// </summary>
            protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() =>
                new System.Collections.Generic.List<AutomationPeer>();
        }
    }
}

// An empty StackPanel kept out of the accessibility tree.
internal sealed partial class HiddenRow : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed partial class Peer : FrameworkElementAutomationPeer
    {
        public Peer(HiddenRow owner) : base(owner) { }
        /// <summary>
        /// Reporting neither control nor content, together with the empty child list, leaves this
        /// panel and everything in it out of both accessibility views.
        /// </summary>
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() =>
            new System.Collections.Generic.List<AutomationPeer>();
    }
}
