/*
 * Builds one row in a grid: a mark in an auto-width column, and a title over wrapping status text
 * in the star column. A one-pixel divider spans both columns along the top. Redraw fills the
 * status text and its colour from FigmaCardStatus.Status. It runs at construction, on each Update
 * call, and once a minute while the row is loaded, so wording that depends on the current time
 * stays current. Redraw also gets a spoken announcement from FigmaCardStatus and passes it to
 * AccessibilityAnnouncer only when the text has changed and the row is loaded. For assistive
 * technology, LinePeer exposes the whole row as one text element.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>One row: mark, title with status under it, divider above.</summary>
public sealed class FigmaCardLine : Grid
{
    readonly Localization _l;
    /// <summary>
    /// These three are fixed for the row's lifetime; only the refreshing and refused flags change,
    /// through Update.
    /// </summary>
    readonly System.DateTimeOffset? _renderedAt;
    readonly int _pendingCount;
    readonly System.DateTimeOffset? _seatLimitUntil;
    readonly TextBlock _title, _status;
    bool _isRefreshing, _isRefused;
    /// <summary>
    /// The last announcement text computed. It is stored even when nothing was spoken, so text
    /// first computed before the row loads is not announced later unless it changes.
    /// </summary>
    string? _announced;
    /// <summary>
    /// Read on every Redraw, so time-relative status is measured from the moment of drawing.
    /// </summary>
    static System.DateTimeOffset Now() => System.DateTimeOffset.Now;
    public FigmaCardLine(Localization l, string title, System.DateTimeOffset? renderedAt, bool isRefreshing, bool isRefused,
        int pendingCount = 0, System.DateTimeOffset? seatLimitUntil = null)
    {
        _l = l;
        _renderedAt = renderedAt;
        _pendingCount = pendingCount;
        _seatLimitUntil = seatLimitUntil;
        _isRefreshing = isRefreshing;
        _isRefused = isRefused;
        Padding = new Thickness(10, 8, 10, 8);
        ColumnSpacing = 8;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = new FigmaMark(14) { VerticalAlignment = VerticalAlignment.Center };
        Children.Add(mark);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title = WebSurfaces.Text(title, MacFace.Ui, 13, Web.Ink, 500, false, 0);
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
        TaltenorFont.ApplyLineSpacing(_status, MacFace.Ui, 12, 400, 1);
        stack.Children.Add(_title);
        stack.Children.Add(_status);
        Grid.SetColumn(stack, 1);
        Children.Add(stack);
        // The negative margins cancel the grid's 10/8 padding, so the divider reaches the row's
        // outer edges and sits on its top edge.
        var divider = new Rectangle
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Top,
            Fill = WebPaint.Brush(Web.TileDivider),
            Margin = new Thickness(-10, -8, -10, 0),
            IsHitTestVisible = false,
        };
        Grid.SetColumnSpan(divider, 2);
        Children.Add(divider);
        // Hiding both text blocks as raw keeps screen readers from reading them separately;
        // LinePeer reads them together through Words.
        AutomationProperties.SetAccessibilityView(_title, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_status, AccessibilityView.Raw);
        Redraw();
        // The timer comes from this element's dispatcher queue, so Tick runs on the UI thread. It
        // only ticks between Loaded and Unloaded, and a reload starts it again.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(60);
        timer.Tick += (_, _) => Redraw();
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }
    public void Update(bool isRefreshing, bool isRefused)
    {
        _isRefreshing = isRefreshing;
        _isRefused = isRefused;
        Redraw();
    }
    void Redraw()
    {
        var (status, tone) = FigmaCardStatus.Status(_l, _renderedAt, Now(), _isRefreshing, _isRefused, _pendingCount, _seatLimitUntil);
        _status.Text = status;
        // Warning maps to the warning text colour and Subtle to the subtle ink; every other tone
        // falls back to muted ink.
        _status.Foreground = WebPaint.Brush(tone switch
        {
            FigmaLineTone.Warning => Web.WarningText,
            FigmaLineTone.Subtle => Web.InkSubtle,
            _ => Web.InkMuted,
        });
        var spoken = FigmaCardStatus.Announcement(_l, _isRefreshing, _isRefused, _pendingCount, _seatLimitUntil);
        // A null announcement is never spoken but still replaces _announced, so the same text can
        // be announced again after it has once gone away.
        if (spoken != null && spoken != _announced && IsLoaded) AccessibilityAnnouncer.Announce(this, spoken);
        _announced = spoken;
    }
    /// <summary>Title, then status.</summary>
    public string Words => _title.Text + ", " + _status.Text;
    protected override AutomationPeer OnCreateAutomationPeer() => new LinePeer(this);
    sealed class LinePeer : FrameworkElementAutomationPeer
    {
        public LinePeer(FigmaCardLine owner) : base(owner) { }
        FigmaCardLine Line => (FigmaCardLine)Owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override bool IsControlElementCore() => true;
        protected override string GetNameCore() => Line.Words;
        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
        /// <summary>
        /// Only the Text pattern is taken from the title's own peer; every other pattern uses the
        /// default lookup.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Text
                ? CreatePeerForElement(Line._title)?.GetPattern(PatternInterface.Text)
                : base.GetPatternCore(patternInterface);
    }
}
