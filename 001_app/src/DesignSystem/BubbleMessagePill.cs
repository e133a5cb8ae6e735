using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The tap-to-open target for a bubble's latest message: a capsule holding the message on one
/// line, with a small Figma mark before the text when asked for.
/// Mirrors the web widget's markup and CSS.
/// </summary>
/// <remarks>
/// The text is taken out of the accessibility tree and the whole copy stated once, localized, as
/// the button's name.
/// </remarks>
public sealed class BubbleMessagePill : PlainButton
{
    public BubbleMessagePill(
        double bubble, string message, string authorName,
        Action onOpenChat, Localization l, double? maximumWidth = null,
        bool showsFigmaMark = false, bool keepsDark = false)
    {
        // Each colour's dark value where the pill is kept dark.
        TaltenorColor Dark(TaltenorColor colour) => keepsDark ? colour.DarkValue : colour;

        // The message as a single newline-free line, shortened first.
        string oneLine = MessageLinks.OneLine(MessageLinks.Shortened(message));

        // Width, height and font size all come from the bubble's diameter; a maximum width, when
        // given, can cap the width.
        double pillWidth = BubbleMessagePillLayout.Cap(bubble, maximumWidth);
        double pillHeight = BubbleMessagePillLayout.Height(bubble);
        double fontSize = BubbleMessagePillLayout.FontSize(bubble);

        Width = pillWidth;
        Height = pillHeight;
        Padding = new Microsoft.UI.Xaml.Thickness(0);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Microsoft.UI.Xaml.Thickness(10, 0, 10, 0),
        };

        // The Figma icon the web widget shows before the text.
        double iconWidth = 0;

        if (showsFigmaMark)
        {
            FigmaMark mark = new(BubbleMessagePillLayout.FigmaMarkHeight(bubble))
            {
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The mark's width plus the stack's 5 spacing is taken out of the text's room.
            iconWidth = mark.Width + 5;
            content.Children.Add(mark);
        }

        TextBlock text = WebSurfaces.Text(
            oneLine, MacFace.Ui, fontSize,
            Dark(Colors.White.OnLight(Light.Text.Primary)), weight: 400);

        text.VerticalAlignment = VerticalAlignment.Center;
        // This is the pill's width less 10 of padding on each side and the icon: pill 200 with a
        // 12-wide mark leaves 200 − 20 − 17 = 163. It is never negative.
        text.MaxWidth = Math.Max(0, pillWidth - 2 * 10 - iconWidth);
        content.Children.Add(text);

        // The surface is centred rather than stretched, so the capsule hugs its content within the
        // pill's width.
        Grid surface = new() { HorizontalAlignment = HorizontalAlignment.Center };

        // The body is Light's surfaceCard at 0.94, with a hairline rim.
        surface.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Dark(Web.MessagePill.OnLight(Light.SurfaceCard).Opacity(0.94)))});

        surface.Children.Add(
            new CapsuleShape { Stroke = WebPaint.Brush(Dark(Web.InkAlpha(0).OnLight(Light.Hairline))), StrokeThickness = 1 });

        // The pill is a true capsule at every size, so its focus ring's radius is half its height.
        CapsuleShape hitTarget = new();
        // This unfilled capsule is the shape the focus ring follows. It sits under the content.
        surface.Children.Add(hitTarget);

        surface.Children.Add(content);

        new FocusRing(this, hitTarget, pillHeight / 2.0, Dark(Colors.Accent));

        Content = surface;

        // The name carries the shortened single line, not the full message; the tooltip below
        // carries the full message.
        string label = l.Format("chat.openChatFrom", [authorName, oneLine]);
        AutomationProperties.SetName(this, label);

        // Without this, the text would be read as well as the button's name.
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);

        // The mouse still gets the whole copy somewhere it expects it; keyboard, tap and the
        // accessibility tree all already carry it.
        ToolTipService.SetToolTip(this, message);

        // Click covers mouse, touch and keyboard activation alike.
        Click += (_, _) => onOpenChat();
    }
}
