using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.App.DesignSystem;
using MicrosoftUiMedia = Microsoft.UI.Xaml.Media;
using WindowsFoundation = Windows.Foundation;

namespace Taltenor.App.Windows;

/// <summary>
/// An image attachment: the decoded picture clipped to a 14pt corner with a download control in its top-right corner.
/// </summary>
public sealed class ChatImageView : Grid
{
    private readonly ChatAttachment _attachment;
    private readonly ChatImageSize _size;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly PictureSurface _surface = new(14.0);
    private readonly OverPictureButton _download;
    private FrameworkElement? _picture;
    private bool _isHovered;
    private int _downloadFades;

    /// <summary>A fade that must land at once (hover) runs over one frame, so an immediately-following state read — a
    /// test's, or the next <see cref="Update"/> — sees the final value rather than a tween in flight.</summary>
    private const double InstantFade = 0.001;

    public ChatImageView(ChatAttachment attachment, ChatImageSize size, CallSession session, Localization l)
    {
        _attachment = attachment;
        _size = size;
        _session = session;
        _l = l;
        // The 6pt top margin spaces the tile from the content above it, and left alignment keeps
        // it from stretching to the row width.
        Margin = new Thickness(0.0, 6.0, 0.0, 0.0);
        HorizontalAlignment = HorizontalAlignment.Left;

        _surface.AddLayer(WebPaint.Brush(Web.TileFill));
        Children.Add(_surface);
        Children.Add(new ContinuousRectangle { Radius = 14.0, Stroke = WebPaint.Brush(Web.TileEdge), StrokeThickness = 1.0 });

        // Hovering is off here because the tile's own hover reveals the control, so its fill does
        // not lighten as well.
        _download = new OverPictureButton(l.Format("chat.attachment.download", attachment.Name), TaltenorIcon.Download, hovers: false) {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6.0),
        };
        // The same download starts from this click and from assistive technology's Invoke.
        _download.Click += (_, _) => _session.Downloads.Download(_attachment);
        Children.Add(_download);

        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        // A transparent panel still HIT-TESTS, so the tile receives the pointer.
        Background = new SolidColorBrush(Colors.Transparent);
        AutomationProperties.SetName(this, attachment.Name);

        ShowPicture();
        Update();

        Loaded += (_, _) => {
            // Unsubscribing first keeps one handler per store if Loaded fires again, for example
            // after the tile is re-parented.
            _session.ChatImages.PropertyChanged -= OnStoreChanged;
            _session.Downloads.PropertyChanged -= OnStoreChanged;
            _session.ChatImages.PropertyChanged += OnStoreChanged;
            _session.Downloads.PropertyChanged += OnStoreChanged;
            // The decode may already have LANDED by now (an off-screen window keeps loading): swap it in.
            OnStoreChanged(null, new PropertyChangedEventArgs(null));
            // Loading starts only after the handlers are attached, so a decode that completes
            // straight away is still seen.
            _session.ChatImages.Load(_attachment);
        };
        Unloaded += (_, _) => {
            _session.ChatImages.PropertyChanged -= OnStoreChanged;
            _session.Downloads.PropertyChanged -= OnStoreChanged;
        };
    }

    /// <summary>
    /// Called with a null sender from Loaded as well as from either store.
    /// </summary>
    private void OnStoreChanged(object? sender, PropertyChangedEventArgs args)
    {
        ShowPicture();
        Update();
    }

    private void ShowPicture()
    {
        // The picture is added once; later store notifications never stack a second layer on the
        // surface.
        if (_picture == null && _session.ChatImages.Image(_attachment.Id) is ChatPicture picture)
            _picture = _surface.AddPicture(picture);
    }

    private bool IsBusy => DownloadText.IsBusy(_session.Downloads.State(_attachment.Id));

    private void SetHovered(bool hovered)
    {
        _isHovered = hovered;
        Update(animate: true);
    }

    /// <summary>Download control: opacity + hit-testing, no layout shift.</summary>
    private void Update(bool animate = false)
    {
        // The control stays shown while a download is busy, so its spinner outlives the pointer
        // leaving.
        bool visible = _isHovered || IsBusy;
        // Every update bumps the serial, which voids the completion of any fade-out still running.
        int serial = ++_downloadFades;
        if (visible)
        {
            // Coming from collapsed, the fade-in starts at transparent; if a fade-out is
            // mid-flight it continues from the current opacity.
            if (animate && _download.Visibility != Visibility.Visible)
                _download.Opacity = 0.0;
            _download.Visibility = Visibility.Visible;
            WebPaint.AnimateOpacity(_download, 1.0, animate ? 0.12 : InstantFade);
        }
        else if (animate && _download.Visibility == Visibility.Visible)
        {
            // It stops taking hits at once and collapses only once the fade has LANDED — a stale fade is dropped by
            // serial (a later update has taken over)
            _download.IsHitTestVisible = false;
            WebPaint.AnimateOpacity(_download, 0.0, 0.12, () => {
                if (serial != _downloadFades) return;
                _download.Visibility = Visibility.Collapsed;
                _download.IsHitTestVisible = true;
            });
            // Returning skips the reset below; hit-testing is restored in the fade's completion
            // instead.
            return;
        }
        else
        {
            // Hidden without animation, the control is left at full opacity so no partial fade
            // survives.
            _download.Opacity = 1.0;
            _download.Visibility = Visibility.Collapsed;
        }
        // This restores hit-testing if an update arrives while a fade-out is still pending.
        _download.IsHitTestVisible = true;
        _download.IsEnabled = true;
        _download.SetGlyph(IsBusy ? TaltenorIcon.Spinner : TaltenorIcon.Download);
    }

    protected override WindowsFoundation.Size MeasureOverride(WindowsFoundation.Size availableSize)
    {
        // Unbounded width, as in a scrolling stack, falls back to 464.
        double width = double.IsInfinity(availableSize.Width) ? 464.0 : availableSize.Width;
        CGSize frame = Taltenor.Core.Windows.ChatImageView.Frame(_size, width);
        // Children are measured at the frame, and the frame alone is returned whatever they want.
        base.MeasureOverride(new WindowsFoundation.Size(frame.Width, frame.Height));
        return new WindowsFoundation.Size(frame.Width, frame.Height);
    }

    protected override WindowsFoundation.Size ArrangeOverride(WindowsFoundation.Size finalSize)
    {
        CGSize frame = Taltenor.Core.Windows.ChatImageView.Frame(_size, finalSize.Width);
        return base.ArrangeOverride(new WindowsFoundation.Size(frame.Width, frame.Height));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ImagePeer(this);

    /// <summary>Reports the tile as a group and lets assistive technology invoke its download.</summary>
    private sealed class ImagePeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly ChatImageView _owner;

        public ImagePeer(ChatImageView owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;

        /// <summary>
        /// The peer itself serves the Invoke pattern.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);

        public void Invoke() => _owner._session.Downloads.Download(_owner._attachment);
    }
}
