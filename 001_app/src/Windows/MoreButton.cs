/*
 * Builds a stretching button whose content is a glass-filled surface clipped to the given owner, a
 * large centred label and a keyboard focus ring.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.Windows;

public sealed partial class MoreButton : PlainButton
{
	public MoreButton(string text, FrameworkElement clipOwner, double clipRadius = 14, Thickness clipInset = default, bool pixelAligned = false)
	{
		HorizontalAlignment = HorizontalAlignment.Stretch;
		VerticalAlignment = VerticalAlignment.Stretch;
		HorizontalContentAlignment = HorizontalAlignment.Stretch;
		VerticalContentAlignment = VerticalAlignment.Stretch;
		var content = new Grid();
		// The radius and inset are forwarded to ClipTo, and pixelAligned to the surface.
		var clip = new PictureSurface(4) { PixelAligned = pixelAligned };
		clip.AddLayer(WebPaint.Brush(Colors.Glass));
		clip.ClipTo(clipOwner, clipRadius, clipInset);
		content.Children.Add(clip);
		var label = text.Text(MacFace.Display, size: 26, Web.Ink, weight: 600);
		label.HorizontalAlignment = HorizontalAlignment.Center;
		label.VerticalAlignment = VerticalAlignment.Center;
		label.TextTrimming = TextTrimming.None;
		// Raw keeps the label text out of the control view.
		AutomationProperties.SetAccessibilityView(label, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
		content.Children.Add(label);
		// Not hit-testable, so the ring never takes clicks meant for the button.
		var ring = new Microsoft.UI.Xaml.Shapes.Rectangle { Stroke = WebPaint.Brush(Colors.Accent), StrokeThickness = 2, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
		content.Children.Add(ring);
		// The ring shows only when FocusVisibility.Shared reports keyboard-driven focus; pointer
		// focus leaves it collapsed.
		GotFocus += (_, _) => ring.Visibility = FocusVisibility.Shared.IsKeyboardDriven ? Visibility.Visible : Visibility.Collapsed;
		LostFocus += (_, _) => ring.Visibility = Visibility.Collapsed;
		Content = content;
	}
}
