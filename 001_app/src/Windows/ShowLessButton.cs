/*
 * Builds a text-only button with padded accent label text and a focus ring drawn on a
 * ContinuousRectangle.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Taltenor.Core.DesignSystem;
using Taltenor.App.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

public sealed partial class ShowLessButton : PlainButton
{
	public ShowLessButton(string title, double horizontalPadding)
	{
		var content = new Grid { Margin = new Thickness(horizontalPadding, 0, horizontalPadding, 0) };
		var label = title.Text(MacFace.Ui, size: 13, Web.Accent200.OnLight(Light.Accent), weight: 500);
		label.Margin = new Thickness(0, 4, 10, 4);
		label.TextTrimming = TextTrimming.None;
		// The label is hidden from the control view, and the button itself carries the title as
		// its automation name.
		AutomationProperties.SetAccessibilityView(label, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
		content.Children.Add(label);
		var ring = new ContinuousRectangle();
		content.Children.Add(ring);
		// The FocusRing is not kept in a field; it is created with this button, the ring shape, 11
		// and the accent colour.
		new FocusRing(this, ring, 11, Colors.Accent);
		Content = content;
		AutomationProperties.SetName(this, title);
	}
}
