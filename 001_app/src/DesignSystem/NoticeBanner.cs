using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.DesignSystem;
using System;

namespace Taltenor.App.DesignSystem;

/// <summary>A rounded strip above the composer. Never the chat flow; never a modal.
///
/// Its words are the headline and the body beneath it, read out as a live region. Its peer
/// is a group, so the reader gathers that text and reaches the buttons inside.</summary>
[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
public sealed class NoticeBanner : Grid
{
    public NoticeBanner(string title, string? message = null, string? actionTitle = null, Action? action = null,
        string? dismissTitle = null, Action? onDismiss = null)
    {
        // Caps the strip at 480 on wide windows; below that it stretches to fill its slot.
        MaxWidth = 480;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Top;
        // Layered back to front: the shadowed outline, the themed material, then a warning-tinted
        // hairline. All three share the 18 radius so their edges line up.
        Children.Add(new ContinuousRectangle { Radius = 18,
            ShapeShadow = new ShadowSpec(Web.Shadow(0.4), 12, 0, 8) });
        Children.Add(MaterialSurface.Themed(() => MacMaterials.NoticeLight,
            Tokens.Light.Surface, 0.95, kind: SwatchShapeKind.RoundedRect, radius: 18));
        Children.Add(new ContinuousRectangle { Radius = 18,
            Stroke = WebPaint.Brush(Tokens.Colors.Warning.Opacity(0.4)), StrokeThickness = 1 });

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(16, 12, 16, 12) };
        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(WebSurfaces.Text(title, MacFace.Ui, 14, Web.Ink, 500));
        if (message is not null) text.Children.Add(WebSurfaces.Text(message, MacFace.Ui, 12, Web.InkMuted));
        stack.Children.Add(text);

        // A button appears only when both its title and its callback are given; either one alone
        // shows nothing. That is what makes the null-forgiving uses below hold.
        var hasAction = actionTitle is not null && action is not null;
        var hasDismiss = dismissTitle is not null && onDismiss is not null;
        if (hasAction || hasDismiss)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            if (hasAction)
            {
                var primary = new WebButton { Title = actionTitle!, Variant = WebButtonVariant.Secondary, Size = WebControlSize.Sm };
                primary.Pressed += action!;
                row.Children.Add(primary);
            }
            if (hasDismiss)
            {
                // A cancel beside the action.
                var cancel = new WebButton { Title = dismissTitle!, Variant = WebButtonVariant.Ghost, Size = WebControlSize.Sm };
                cancel.Pressed += onDismiss!;
                row.Children.Add(cancel);
            }
            stack.Children.Add(row);
        }
        Children.Add(stack);
        // The words are read as they arrive rather than when focus lands. Set on the banner
        // itself: its peer is the group, whose name stays empty, so the announcement gathers
        // the text beneath it.
        LiveRegion.Set(this, AutomationLiveSetting.Polite);
    }

    /// <summary>
    /// A group that counts as a control element, so it stays in the control view and readers can
    /// enter it to reach the text and buttons.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

    [WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Automation.Peers.IAutomationPeerOverrides")]
    private sealed class GroupPeer : FrameworkElementAutomationPeer
    {
        public GroupPeer(FrameworkElement owner) : base(owner) { }
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override bool IsControlElementCore() => true;
    }
}
