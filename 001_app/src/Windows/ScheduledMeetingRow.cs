/*
 * Lays out one scheduled-meeting row as a date tile, then the meeting text, then an edit icon
 * button that calls back to the caller. The button appears only when the meeting can be edited.
 * MeetingRowText puts the meeting name above a meta line built from the invited count and the
 * formatted start time, and it rebuilds the meta line on culture changes. For narrators the two
 * lines form one Text element whose name joins them, with the inner TextBlocks hidden.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using System;
using System.Collections.Generic;

namespace Taltenor.App.Windows;

public sealed class ScheduledMeetingRow : Grid
{
    public ScheduledMeetingRow(ScheduledMeeting meeting, Localization l, Action onEdit)
    {
        Padding = new Thickness(10);
        ColumnSpacing = 12;
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // The tile and edit columns size to their content, and the text column takes the rest.
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var tile = new MeetingDateTile(meeting.StartsAt, l) { VerticalAlignment = VerticalAlignment.Center };
        Children.Add(tile);

        var text = new MeetingRowText(meeting, l) { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 1);
        Children.Add(text);

        if (meeting.CanEdit)
        {
            // The label is formatted with the meeting name, so each row's edit button reads
            // differently.
            var action = new WebIconButton(
                l.Format("scheduledMeetings.list.edit", meeting.Name),
                TaltenorIcon.Edit, WebControlSize.Sm)
            { VerticalAlignment = VerticalAlignment.Center };
            action.Click += (_, _) => onEdit();
            Grid.SetColumn(action, 2);
            Children.Add(action);
        }
    }
}

public sealed class MeetingRowText : StackPanel
{
    /// <summary>
    /// Held so Redraw can rebuild the meta line after a culture change; the name line is set once
    /// and never redrawn.
    /// </summary>
    private readonly ScheduledMeeting _meeting;
    private readonly TextBlock _name;
    private readonly TextBlock _meta;

    public MeetingRowText(ScheduledMeeting meeting, Localization l)
    {
        _meeting = meeting;
        Spacing = 2;
        _name = DesignSystem.WebSurfaces.Text(meeting.Name, MacFace.Ui, 14, Web.Ink, 500);
        _name.HorizontalAlignment = HorizontalAlignment.Left;
        _meta = DesignSystem.WebSurfaces.Text("", MacFace.Ui, 12, Web.InkSubtle);
        _meta.HorizontalAlignment = HorizontalAlignment.Left;
        Children.Add(_name);
        Children.Add(_meta);
        Redraw(l);
        Preferences.LocalizationEnvironment.Follow(this, l, () => Redraw(l));
    }

    private void Redraw(Localization l)
    {
        // FormatCount picks the string for InvitedCount and inserts the start time that
        // MeetingTime.Row formats for the current culture.
        _meta.Text = l.FormatCount("scheduledMeetings.list.meta", _meeting.InvitedCount,
            MeetingTime.Row(_meeting.StartsAt, l.FormattingCulture));
    }

    /// <summary>
    /// This joins the two lines with a comma: the name "Standup" and the meta "Mon 9:00" give
    /// "Standup, Mon 9:00".
    /// </summary>
    public string Words => $"{_name.Text}, {_meta.Text}";
    protected override AutomationPeer? OnCreateAutomationPeer() => new RowTextPeer(this);

    private sealed class RowTextPeer : FrameworkElementAutomationPeer
    {
        private readonly MeetingRowText _owner;
        public RowTextPeer(MeetingRowText owner) : base(owner) { _owner = owner; }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override bool IsControlElementCore() => true;
        protected override string GetNameCore() => _owner.Words;
        // The inner TextBlocks' own peers would otherwise compete as siblings; as one unit.
        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
        /// <summary>
        /// Text pattern requests are answered by the name TextBlock's peer, so text navigation
        /// covers only the name; other patterns fall back to the base.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Text
                ? CreatePeerForElement(_owner._name)?.GetPattern(PatternInterface.Text)
                : base.GetPatternCore(patternInterface);
    }
}
