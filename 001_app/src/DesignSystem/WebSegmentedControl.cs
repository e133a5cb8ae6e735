/*
 * Builds one button per item in a single-row grid over a hover-coloured capsule, and slides an
 * indigo capsule (the pill) behind the segment whose value equals the selection. A click or a UI
 * Automation select goes through Choose, which sets Selection and raises SelectionChanged. Setting
 * Selection repaints each segment's text and calls PlacePill. PlacePill also runs on every layout
 * pass of the row, so the pill catches up once the segments have real sizes. Each segment's
 * automation peer exposes the selection-item pattern, so assistive tools can read and change the
 * chosen segment.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Windows.Foundation;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A segmented control in the web app's colours: a pill that slides behind
/// the chosen segment.
/// </summary>
public sealed class WebSegmentedControl<TValue> : Grid
{
    private readonly List<Segment> _segments = [];
    private readonly CapsuleShape _pill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top,
        Fill = WebPaint.Brush(Colors.DeepIndigo.Base)
    };
    /// <summary>
    /// The pill's horizontal offset inside the inset grid. PlacePill animates it toward the chosen
    /// segment's X.
    /// </summary>
    private readonly TranslateTransform _pillOffset = new();
    private readonly Microsoft.UI.Xaml.Controls.Grid _row = new() { ColumnSpacing = 2 };
    private TValue _selection;
    /// <summary>
    /// Stays false until the first placement lands. The pill therefore jumps into place instead of
    /// sliding from zero.
    /// </summary>
    private bool _placed;
    /// <summary>
    /// NaN never equals a measured value, so the first PlacePill that finds a laid-out segment
    /// always moves the pill.
    /// </summary>
    private double _pillX = Double.NaN;
    private double _pillWidth = Double.NaN;

    public WebSegmentedControl(IReadOnlyList<(TValue Value, string Title)> items,
        TValue selection, string accessibilityLabel, bool fills = false)
    {
        _selection = selection;
        Fills = fills;
        HorizontalAlignment = fills ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;

        Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Colors.Hover) });
        // The margin of 4 leaves a band of the hover-coloured capsule showing around the pill and
        // the row.
        var inset = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Thickness(4) };
        _pill.RenderTransform = _pillOffset;
        // The pill is added before the row, so it draws behind the segment titles.
        inset.Children.Add(_pill);
        for (var index = 0; index < items.Count; index++)
        {
            // With fills, each column takes an equal star share of the width. Otherwise each
            // column sizes to its title.
            _row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = fills ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
            var segment = new Segment(this, items[index].Value, items[index].Title);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(segment, index);
            _row.Children.Add(segment);
            _segments.Add(segment);
        }

        inset.Children.Add(_row);
        Children.Add(inset);
        AutomationProperties.SetName(this, accessibilityLabel);

        // The pill follows the selected segment whenever the row lays out.
        _row.LayoutUpdated += (_, _) => PlacePill(animate: _placed);
        // Sets the initial text weights. PlacePill returns early here because no segment has a
        // width yet.
        Paint();
    }

    public bool Fills { get; }

    public bool IsInteractive
    {
        get => IsHitTestVisible;
        // Turning off both hit-testing and each segment's IsEnabled blocks pointer clicks and
        // automation Pick, which checks IsEnabled.
        set
        {
            IsHitTestVisible = value;
            foreach (var segment in _segments) segment.IsEnabled = value;
        }
    }

    public event Action<TValue>? SelectionChanged;

    public TValue Selection
    {
        get => _selection;
        set
        {
            // An equal value skips the repaint. Choose still raises SelectionChanged afterwards,
            // so clicking the chosen segment fires the event again.
            if (EqualityComparer<TValue>.Default.Equals(_selection, value)) return;
            _selection = value;
            Paint();
        }
    }

    private bool IsSelected(TValue value) =>
        EqualityComparer<TValue>.Default.Equals(value, _selection);

    private void Choose(TValue value)
    {
        Selection = value;
        SelectionChanged?.Invoke(value);
    }

    private void Paint()
    {
        foreach (var segment in _segments) segment.Paint(IsSelected(segment.Value));
        PlacePill(animate: _placed);
    }

    private void PlacePill(bool animate)
    {
        // If several segments hold equal values, the first one gets the pill. A selection that
        // matches no segment hides the pill.
        var selected = _segments.FirstOrDefault(segment => IsSelected(segment.Value));
        if (selected is null)
        {
            _pill.Visibility = Visibility.Collapsed;
            return;
        }

        // A width of zero means the segment is not laid out yet. Visibility is left as it is, and
        // the next LayoutUpdated tries again.
        if (selected.ActualWidth <= 0) return;
        _pill.Visibility = Visibility.Visible;
        // The offset is measured against the row, which shares the inset grid with the pill, so
        // the translate lines up with the segment.
        var transform = selected.TransformToVisual(_row);
        var x = transform.TransformPoint(new Point()).X;
        var width = selected.ActualWidth;
        _pill.Height = selected.ActualHeight;
        // Nothing moved: no animation to replay.
        if (x == _pillX && width == _pillWidth) return;
        _pillX = x;
        _pillWidth = width;
        // Once the pill has been placed, later moves slide over 0.28 s. Before that, a duration of
        // zero makes it jump.
        var seconds = animate ? 0.28 : 0.0;
        WebPaint.AnimateTranslate(_pillOffset, x, seconds);
        WebPaint.AnimateWidth(_pill, width, seconds);
        _placed = true;
    }

    /// <summary>
    /// One button per item. It holds its value, paints its own title, and routes clicks and
    /// automation selects to the owner's Choose.
    /// </summary>
    private sealed class Segment : PlainButton
    {
        private readonly WebSegmentedControl<TValue> _owner;
        private readonly TextBlock _text;

        public Segment(WebSegmentedControl<TValue> owner, TValue value, string title)
        {
            _owner = owner;
            Value = value;
            _text = WebSurfaces.Text(title, MacFace.Ui, 14, Web.InkSubtle);
            _text.Margin = new Thickness(16, 6, 16, 6);
            _text.HorizontalAlignment = HorizontalAlignment.Center;
            // The button carries the title as its name, so the text block
            // stays out of the tree.
            AutomationProperties.SetAccessibilityView(_text, AccessibilityView.Raw);
            // The peer is looked up again in `GetBoundingRectangleCore`.
            FrameworkElementAutomationPeer.CreatePeerForElement(_text);
            var interior = new Microsoft.UI.Xaml.Controls.Grid();
            interior.Children.Add(_text);
            var focusShape = new CapsuleShape();
            interior.Children.Add(focusShape);
            new FocusRing(this, focusShape, 0, Colors.Accent);
            Content = interior;
            HorizontalAlignment = owner.Fills ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            AutomationProperties.SetName(this, title);
            Click += (_, _) => _owner.Choose(Value);
        }

        public TValue Value { get; }

        /// <summary>
        /// Read by the automation peer for IsSelected and to choose which bounding rectangle to
        /// report.
        /// </summary>
        public bool IsChosen { get; private set; }

        public void Paint(bool selected)
        {
            IsChosen = selected;
            _text.Foreground = WebPaint.Brush(selected ? Colors.White : Web.InkSubtle);
            // The chosen segment's title turns white at weight 500, and the others use the subtle
            // ink at weight 400.
            TaltenorFont.Apply(_text, MacFace.Ui, 14, selected ? 500 : 400);
        }

        // Selection through UI Automation; ignored while disabled.
        internal void Pick()
        {
            if (IsEnabled) _owner.Choose(Value);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new SegmentPeer(this);

        /// <summary>
        /// Exposes a segment to UI Automation as a selectable item.
        /// </summary>
        private sealed class SegmentPeer(Segment owner) : ButtonAutomationPeer(owner),
            Microsoft.UI.Xaml.Automation.Provider.ISelectionItemProvider
        {
            /// <summary>
            /// Mirrors the last Paint, not a fresh comparison with the owner's selection.
            /// </summary>
            public bool IsSelected => owner.IsChosen;

            /// <summary>
            /// No selection container is reported for the segment.
            /// </summary>
            public Microsoft.UI.Xaml.Automation.Provider.IRawElementProviderSimple? SelectionContainer => null;

            // A segment cannot be deselected on its own.
            public void AddToSelection() => owner.Pick();
            public void RemoveFromSelection() { }
            public void Select() => owner.Pick();

            protected override Rect GetBoundingRectangleCore()
            {
                // An unselected segment reports its text's bounds, less any
                // render offset.
                if (!owner.IsChosen &&
                    FrameworkElementAutomationPeer.FromElement(owner._text) is { } block)
                {
                    return Untransformed(owner._text, block.GetBoundingRectangle());
                }
                return base.GetBoundingRectangleCore();
            }

            /// <summary>
            /// Only the vertical part of a TranslateTransform on the text is taken off, scaled to
            /// physical pixels. Any other transform, or a block with no XamlRoot, returns the rect
            /// unchanged. Example: a translate Y of 3 at scale 1.5 lowers rect.Y by 4.5.
            /// </summary>
            private static Rect Untransformed(TextBlock block, Rect rect)
            {
                if (block.RenderTransform is not TranslateTransform translate
                    || block.XamlRoot is not { } root)
                {
                    return rect;
                }

                // `Rect` is in physical pixels; the translate is in
                // device-independent ones.
                rect.Y -= translate.Y * root.RasterizationScale;
                return rect;
            }

            /// <summary>
            /// Returns this peer for the selection-item pattern, so UI Automation can reach
            /// IsSelected and Select.
            /// </summary>
            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);
        }
    }
}
