/*
 * Builds a centred warning capsule in one grid: a translucent filled capsule with a shadow, a
 * warning-tinted outline capsule over it, and the text label on top, since later children draw
 * above earlier ones. Its automation peer presents the whole notice as one Text element named by
 * the stored text, and passes Text pattern requests on to the label's own peer.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

/// <summary>
/// The warning that says a device moved in or out. The host owns the dismiss.
/// </summary>
internal sealed partial class DeviceNotice : Grid
{
    /// <summary>
    /// Kept as a field so the peer can reach the label when a Text pattern is asked for.
    /// </summary>
    private readonly TextBlock _words;

    public DeviceNotice(string text)
    {
        Text = text;
        HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(new CapsuleShape
        {
            Fill = WebPaint.Brush(Web.BgSurface.Opacity(0.95)),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.35), 10, 0, 6),
        });
        // Stroke only, with no fill, so it outlines the filled capsule beneath it.
        Children.Add(new CapsuleShape
        {
            Stroke = WebPaint.Brush(Colors.Warning.Opacity(0.4)),
            StrokeThickness = 1,
        });
        _words = WebSurfaces.Text(text, MacFace.Ui, 12, Web.Ink, 500);
        _words.Margin = new Thickness(12, 6, 12, 6);
        Children.Add(_words);
    }

    public string Text { get; }

    protected override AutomationPeer OnCreateAutomationPeer() => new TextPeer(this);

    private sealed partial class TextPeer : FrameworkElementAutomationPeer
    {
        private DeviceNotice _owner;
        public TextPeer(DeviceNotice owner) : base(owner) => _owner = owner;

        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Text;

        /// <summary>
        /// Text has only a getter, so the name stays the string given to the constructor.
        /// </summary>
        protected override string GetNameCore() => _owner.Text;
        /// <summary>
        /// An empty list keeps the label from showing up as a separate element, since the name
        /// already carries its words.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => new List<AutomationPeer>();

        // UIA asks the notice for the words; the label holds them.
        protected override object GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Text
                ? CreatePeerForElement(_owner._words)?.GetPattern(PatternInterface.Text)
                : base.GetPatternCore(patternInterface);
    }
}
