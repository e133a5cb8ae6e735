/*
 * Shows a link preview's picture on a PictureSurface. When the preview is not idle, or the
 * session's image store reports a failure, it shows a faint, half-opaque mark on an elevated
 * background instead. Draw runs once at construction. On each Loaded, the element resubscribes to
 * the store's PropertyChanged, removing the handler first so repeated loads never subscribe twice,
 * then redraws and asks the store to load the preview; Unloaded unsubscribes.
 * FigmaPreviewRefresher allows one refresh call at a time and remembers a rate-limit refusal for a
 * given rendering time. FigmaRefreshButton swaps its icon for a spinner and relabels itself as
 * that state changes.
 */
using System.Collections.Generic;
using System.Linq;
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

/// <summary>The picture of a link preview, or a faint mark while the picture is missing or
/// has failed.</summary>
public sealed class FigmaPicture : Grid
{
    readonly LinkPreview _preview;
    readonly CallSession _session;
    readonly PictureSurface _surface;
    global::Microsoft.UI.Xaml.Shapes.Path? _picture;
    FigmaMark? _mark;
    public FigmaPicture(LinkPreview preview, CallSession session, FrameworkElement? clipOwner, Localization l, double radius = 0)
    {
        _preview = preview;
        _session = session;
        _surface = new PictureSurface(radius) { PixelAligned = true };
        if (clipOwner != null)
            _surface.ClipTo(clipOwner, 14);
        Children.Add(_surface);
        AutomationProperties.SetName(this, preview.DisplayName ?? "");
        Draw();
        Loaded += (_, _) =>
        {
            session.LinkPreviewImages.PropertyChanged -= OnStoreChanged;
            session.LinkPreviewImages.PropertyChanged += OnStoreChanged;
            Draw();
            session.LinkPreviewImages.Load(preview);
        };
        Unloaded += (_, _) => session.LinkPreviewImages.PropertyChanged -= OnStoreChanged;
    }
    private void OnStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Draw();
    /// <summary>
    /// Uses the same not-idle-or-failed test as Draw, so the accessible bounds only describe a
    /// picture when one would be drawn.
    /// </summary>
    IChatImage? Image
        => _preview.State == LinkPreview.PreviewState.Idle && _session.LinkPreviewImages.State(_preview) != LinkPreviewImageStore.ImageState.Failed
            ? _session.LinkPreviewImages.Image(_preview) : null;
    void Draw()
    {
        var store = _session.LinkPreviewImages;
        if (_preview.State != LinkPreview.PreviewState.Idle || store.State(_preview) == LinkPreviewImageStore.ImageState.Failed)
        {
            // The mark and its background layer are added at most once; later calls in this state
            // return here.
            if (_mark != null) return;
            _surface.AddLayer(WebPaint.Brush(Tokens.Colors.Elevated));
            _mark = new FigmaMark(16)
            {
                Opacity = 0.5,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                UseLayoutRounding = false,
            };
            Children.Add(_mark);
            // Re-centres the mark after every layout pass, because its pixel-snapped position
            // depends on where the element lands in the window.
            LayoutUpdated += (_, _) => PlaceMark();
            return;
        }
        // The picture is added at most once, and only when the store's image is a ChatPicture.
        if (_picture == null && store.Image(_preview) is ChatPicture picture)
            _picture = _surface.AddPicture(picture.Source, PictureAnchor.TopLeading);
    }
    void PlaceMark()
    {
        // The mark is centred by Margin and snapped to physical pixels. For example, at scale 1.5
        // with origin.X 10.2, width 40 and mark width 16, the centred edge 22.2 becomes pixel
        // 33.3, rounds to 33, which is 22.0 in device-independent units. The margin is then 22.0 −
        // 10.2 = 11.8.
        if (_mark == null || ActualWidth <= 0) return;
        if (XamlRoot is not { RasterizationScale: > 0 } xamlRoot) return;
        global::Windows.Foundation.Point origin;
        try { origin = TransformToVisual(null).TransformPoint(new global::Windows.Foundation.Point(0, 0)); }
        catch (System.ArgumentException) { return; /* invisible, no layout yet */ }
        double scale = xamlRoot.RasterizationScale;
        // Rounds half up. The tiny epsilon keeps values that fall just short of a half pixel
        // through floating-point error from rounding down.
        static double Snapped(double value, double pixel) => System.Math.Floor(value * pixel + 0.5 + 1e-9) / pixel;
        double left = Snapped(origin.X + (ActualWidth - _mark.Width) / 2, scale) - origin.X;
        double top = Snapped(origin.Y + (ActualHeight - _mark.Height) / 2, scale) - origin.Y;
        // Margin is only written when it actually moves, so a settled position does not invalidate
        // layout and start another LayoutUpdated cycle.
        if (System.Math.Abs(_mark.Margin.Left - left) > 1e-6 || System.Math.Abs(_mark.Margin.Top - top) > 1e-6)
            _mark.Margin = new Thickness(left, top, 0, 0);
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new PicturePeer(this);
    sealed class PicturePeer : FrameworkElementAutomationPeer
    {
        public PicturePeer(FigmaPicture owner) : base(owner) { }
        FigmaPicture Picture => (FigmaPicture)Owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
        protected override bool IsControlElementCore() => true;
        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
        {
            var bounds = base.GetBoundingRectangleCore();
            // The picture is drawn to fill, its overhang clipped at the element's edges, so its
            // full extent comes from the scale at which the smaller side covers.
            if (Picture.Image is not { PixelWidth: > 0, PixelHeight: > 0 } source ||
                Picture.ActualWidth <= 0 || Picture.ActualHeight <= 0) return bounds;
            // For example, a 100×50 element showing a 200×200 image uses scale max(0.5, 0.25) =
            // 0.5. The full extent is then 100×100, with 25 units clipped above and below.
            double scale = System.Math.Max(Picture.ActualWidth / source.PixelWidth, Picture.ActualHeight / source.PixelHeight);
            double fullWidth = source.PixelWidth * scale, fullHeight = source.PixelHeight * scale;
            // Without a placed rectangle, a rasterisation scale or a positive width, the full
            // extent is only fitted within the default bounds by AccessibleBounds.
            if (Picture._surface.Placed is not { Width: > 0 } shown
                || Picture.XamlRoot is not { RasterizationScale: > 0 } xamlRoot || bounds.Width <= 0)
                return AccessibleBounds.Within(bounds, Picture, new global::Windows.Foundation.Rect(0, 0, fullWidth, fullHeight));
            global::Windows.Foundation.Point point;
            try { point = Picture.TransformToVisual(null).TransformPoint(new global::Windows.Foundation.Point(0, 0)); }
            catch (System.ArgumentException) { return AccessibleBounds.Within(bounds, Picture, new global::Windows.Foundation.Rect(0, 0, fullWidth, fullHeight)); }
            // Converts from the surface's layout units to the units of the peer's bounds. The
            // pixel-snapped edges from PictureClip are offset by the placed rectangle's origin
            // before scaling.
            double ratio = bounds.Width / shown.Width;
            var horizontal = PictureClip.PixelEdges(point.X, fullWidth, xamlRoot.RasterizationScale);
            double left = horizontal.Item1, width = horizontal.Item2;
            var vertical = PictureClip.PixelEdges(point.Y, fullHeight, xamlRoot.RasterizationScale);
            double top = vertical.Item1, height = vertical.Item2;
            return new global::Windows.Foundation.Rect(
                bounds.X + (left - shown.X) * ratio, bounds.Y + (top - shown.Y) * ratio,
                width * ratio, height * ratio);
        }
    }
}

/// <summary>Runs one refresh of a preview at a time and remembers a refusal for the
/// rendering it was asked about.</summary>
public sealed class FigmaPreviewRefresher : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// One flag for the whole refresher, so while any refresh is running IsRefreshing is true for
    /// every preview asked about.
    /// </summary>
    bool _inFlight;
    (bool Exhausted, System.DateTimeOffset? RenderedAt) _refusedFor;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public bool IsRefreshing(LinkPreview preview) => preview.Refreshing || _inFlight;
    public bool IsRefused(LinkPreview preview)
        => !IsRefreshing(preview)
            && (preview.RefreshRefused || (_refusedFor.Exhausted && _refusedFor.RenderedAt == preview.RenderedAt));
    public async void Refresh(ChatMessage message, LinkPreview preview, CallSession session)
    {
        if (IsRefreshing(preview)) return;
        _inFlight = true;
        // A null property name signals that all state may have changed, both before the call
        // starts and after it ends.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
        try
        {
            await session.RefreshLinkPreviewAsync(message.Id, preview.Id);
        }
        catch (Taltenor.Core.APIClient.APIError e) when (e.Status == 429) { _refusedFor = (true, preview.RenderedAt); }
        catch (System.Exception) { }
        _inFlight = false;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }
}

/// <summary>The refresh control over a picture: a spinner while refreshing, and a label that
/// follows the state.</summary>
public sealed class FigmaRefreshButton : OverPictureButton
{
    readonly Localization _l;
    readonly string _name;
    bool _isRefreshing;
    /// <summary>
    /// The base starts with an empty label; the IsRefreshing setter below supplies the real label
    /// and help text.
    /// </summary>
    public FigmaRefreshButton(Localization l, string name, bool isRefreshing) : base("", TaltenorIcon.Refresh)
    {
        _l = l;
        _name = name;
        IsRefreshing = isRefreshing;
    }
    public bool IsRefreshing
    {
        get => _isRefreshing;
        set
        {
            _isRefreshing = value;
            if (value)
                SetGlyph(null, new RingSpinner(14));
            else
                SetGlyph(TaltenorIcon.Refresh, null);
            // The same text serves as both the visible label and the help text.
            string label = FigmaCardStatus.RefreshLabel(_l, value, _name);
            Label = label;
            Help = label;
        }
    }
}
