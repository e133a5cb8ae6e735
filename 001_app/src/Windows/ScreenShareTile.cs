using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Sharing;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// A screen share shown among the people, a circle like a person's: tapping it opens the share
/// full size. Its label reaches the keyboard and screen readers.
public sealed class ScreenShareTile : PlainButton
{
    /// <summary>
    /// isLocked only strips the bubble to its bare form. Lock, label and share id are fixed here,
    /// and ShareBubbles.Update rebuilds rather than changing them.
    /// </summary>
    public ScreenShareTile(ScreenShare share, double hue, Taltenor.Core.DesignSystem.Tokens.BubbleGradients.Paint gradient, double size, Localization l, Action<string> onOpen, bool isLocked = false, FrameworkElement? video = null, bool isSounding = false)
    {
        var label = BubbleClusterView.ShareLabel(share, l);
        ShareId = share.Id;
        Label = label;
        IsLocked = isLocked;
        Video = video;
        Bubble = new BubbleView(new BubbleState(size, hue, label) { IsScreenTile = true, IsBare = isLocked, IsSpeaking = isSounding },
            gradient, MakeFace(video), l);
        var ring = new CircleShape();
        var sizedFace = new Grid { Width = size, Height = size };
        sizedFace.Children.Add(Bubble);
        // The ring is added after the bubble so it draws on top. The focus ring traces it at
        // radius size / 2, matching the circle.
        sizedFace.Children.Add(ring);
        new FocusRing(this, ring, size / 2, Colors.Accent);
        Content = sizedFace;
        // One string serves as the automation name, the tooltip and the peer's GetNameCore, so all
        // three always agree.
        _spoken = l.Format("floating.openShareFullSize", label);
        AutomationProperties.SetName(this, _spoken);
        global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(this, _spoken);
        Click += (_, _) => onOpen(share.Id);
    }

    /// The face the bubble is built on: a plain disc, with the screen's picture on top when there is one.
    private static FrameworkElement MakeFace(FrameworkElement? video)
    {
        var backdrop = new Ellipse { Fill = WebPaint.Brush(Colors.Bg.OnLight(Light.Elevated)) };
        var face = new Grid();
        face.Children.Add(backdrop);
        // The picture is added after the disc so it covers it. Without a video only the disc
        // shows.
        if (video is not null) face.Children.Add(video);
        return face;
    }

    public BubbleView Bubble { get; }
    public string ShareId { get; }
    public string Label { get; }
    public bool IsLocked { get; }

    /// Somebody's microphone is fed into this room - draws the wave outside the ring.
    public bool IsSounding { get => Bubble.State.IsSpeaking; set { if (Bubble.State.IsSpeaking != value) Bubble.State = Bubble.State with { IsSpeaking = value }; } }

    /// The live screen picture living inside the circle, or null without one.
    public FrameworkElement? Video { get; }

    protected override AutomationPeer OnCreateAutomationPeer() => new SharePeer(this);

    /// Keeps the Button control type, answers the name with the tile's spoken label and hides the
    /// tile's inner pieces from assistive tech.
    private sealed class SharePeer : ButtonAutomationPeer
    {
        public SharePeer(ScreenShareTile tile) : base(tile) => _tile = tile;

        protected override string GetNameCore() => _tile._spoken;
        /// <summary>
        /// An empty child list keeps the bubble, ring and video out of the automation tree.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();

        /// <summary>
        /// BubbleBounds.Of gets the tile's full local rectangle and the default rectangle to work
        /// from.
        /// </summary>
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            => BubbleBounds.Of(_tile, new(0, 0, _tile.ActualWidth, _tile.ActualHeight), base.GetBoundingRectangleCore());

        private readonly ScreenShareTile _tile;
    }

    private readonly string _spoken;
}
