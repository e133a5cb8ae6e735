/*
 * Builds a 400-wide card of scheduled meetings, with a heading and a new-meeting button above a
 * content area. Redraw sets the title, the button label and the accessible name. Build rebuilds
 * the content from the model's state as a loading, failed or empty note, or as a scrolling list of
 * ScheduledMeetingRow entries. Build runs at construction, on localization changes and when the
 * model reports Meetings, IsLoading or LoadFailed. Every Loaded event starts the model loading,
 * and clicks on new and edit go back to the caller's callbacks.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;

namespace Taltenor.App.Windows;

public sealed class ScheduledMeetingsPanel : Grid
{
    /// <summary>
    /// This caps the list's height in pixels; a longer list scrolls inside this limit instead of
    /// growing the card.
    /// </summary>
    private const double ListMaximum = 382;

    private readonly ScheduledMeetingsModel _model;
    private readonly Localization _l;
    private readonly Action _onNew;
    private readonly Action<ScheduledMeeting> _onEdit;

    private readonly TextBlock _title;
    private readonly MeetingPanelButton _new;
    private readonly Grid _content = new();

    public ScheduledMeetingsPanel(
        ScheduledMeetingsModel model,
        Localization l,
        Action onNew,
        Action<ScheduledMeeting> onEdit)
    {
        _model = model; _l = l; _onNew = onNew; _onEdit = onEdit;

        Width = 400;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // Two stacked rectangles share radius 20: the first fills the card and casts the shadow,
        // and the second draws a 1-pixel outline on top.
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Fill = WebPaint.Brush(Colors.Surface),
            ShapeShadow = new(Web.Shadow(0.45), 16, 0, 8),
        });
        Children.Add(new ContinuousRectangle
        {
            Radius = 20,
            Stroke = WebPaint.Brush(Web.InkAlpha(0.05).OnLight(Light.HairlineSoft)),
            StrokeThickness = 1,
        });

        var stack = new StackPanel();
        var header = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 14, 16, 10) };
        // The title takes the remaining width, and the button column sizes to its content.
        header.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _title = DesignSystem.WebSurfaces.Text("", MacFace.Ui, 15, Web.Ink, 600);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        // Heading level 2 lets narrators jump to the panel by heading.
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level2);
        header.Children.Add(_title);
        _new = new(TaltenorIcon.Plus);
        _new.Click += (_, _) => _onNew();
        Grid.SetColumn(_new, 1); header.Children.Add(_new);
        stack.Children.Add(header);
        stack.Children.Add(_content);
        Children.Add(stack);

        Redraw();
        Build();
        _model.PropertyChanged += OnModelChanged;
        Preferences.LocalizationEnvironment.Follow(this, l, () => { Redraw(); Build(); });
        // The returned task is discarded, so results reach the panel only through PropertyChanged
        // and Build.
        Loaded += (_, _) => _ = _model.LoadAsync();
        Unloaded += (_, _) =>
        {
            // The IsLoaded check keeps the handler when Unloaded arrives after the panel has
            // already been loaded again.
            if (!IsLoaded) _model.PropertyChanged -= OnModelChanged;
        };
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Other property names are ignored, so unrelated model changes don't rebuild the list.
        if (args.PropertyName is "Meetings" or "IsLoading" or "LoadFailed") Build();
    }

    private void Redraw()
    {
        _title.Text = _l["scheduledMeetings.list.title"];
        _new.Title = _l["scheduledMeetings.list.new"];
        AutomationProperties.SetName(this, _l["scheduledMeetings.list.title"]);
    }

    private void Build()
    {
        // Every Build starts from an empty content grid, so rows are recreated, not updated in
        // place.
        _content.Children.Clear();
        // The checks run in order (loading, then failure, then empty), and the first match shows
        // one note and returns.
        if (_model.IsLoading)
        {
            _content.Children.Add(Note(_l["common.loading"]));
            return;
        }
        if (_model.LoadFailed)
        {
            _content.Children.Add(Note(_l["scheduledMeetings.list.loadFailed"]));
            return;
        }
        if (_model.Meetings.Count == 0)
        {
            _content.Children.Add(Note(_l["scheduledMeetings.list.empty"]));
            return;
        }

        var list = new StackPanel { Spacing = 2, Padding = new Thickness(8, 0, 8, 8) };
        foreach (var meeting in _model.Meetings)
            list.Children.Add(new ScheduledMeetingRow(meeting, _l, () => _onEdit(meeting)));
        // With horizontal scrolling disabled, rows are measured to the card's width, and the
        // vertical bar shows only when the list exceeds ListMaximum.
        _content.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = ListMaximum,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
    }

    private static TextBlock Note(string text)
    {
        var t = DesignSystem.WebSurfaces.Text(text, MacFace.Ui, 13, Web.InkMuted);
        t.HorizontalAlignment = HorizontalAlignment.Left;
        t.Margin = new Thickness(16, 4, 16, 18);
        return t;
    }

    /// <summary>
    /// This exposes the card as a Group control whose name Redraw sets, so narrators announce the
    /// panel title around its rows.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => new PanelPeer(this);

    private sealed class PanelPeer : FrameworkElementAutomationPeer
    {
        public PanelPeer(ScheduledMeetingsPanel owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;
    }
}
