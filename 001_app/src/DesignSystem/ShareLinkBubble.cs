/*
 * A round button that copies a room's share link to the clipboard and briefly confirms it in
 * place. The constructor stacks an aura, a gradient ring with a shadow, an inner disc with a
 * radial wash, a content stack (plus glyph, title, URL chip, caption row) and a focus ring in one
 * grid. One scale transform on that grid drives the hover growth. A click runs Copy, which flags
 * the copied state and clears it after a delay unless a newer copy happened. UpdateCaption derives
 * the tick, caption text, caption colour and accessible name from ShowsCopied, and the automation
 * peer reports that same label.
 */
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using WinColor = global::Windows.UI.Color;
using WinStack = Microsoft.UI.Xaml.Controls.StackPanel;
using System;
using Taltenor.Core.CallKitCore;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// Invites to the room: copies the link, then confirms in place. The ring is
/// filled with the bubble gradient and carries a shadow; the caption below
/// confirms the copy.
/// </summary>
public sealed class ShareLinkBubble : PlainButton
{
	private static TaltenorColor CopiedInk => OKLCH.Color(0.78, 0.16, Hue).OnLight(Tokens.Colors.Emerald);
	private static TaltenorColor HintInk => OKLCH.Color(0.58, 0.01, 280).OnLight(Tokens.Light.Text.Secondary);
	/// <summary>
	/// How long the copied confirmation stays up after each successful copy.
	/// </summary>
	private static readonly TimeSpan CopiedFor = TimeSpan.FromSeconds(1.6);

	public static readonly BubbleGradients.Paint Gradient = BubbleGradients.DeepIndigoLilac;

	public const double Hue = 130;
	private readonly Uri _url;
	private readonly double _size;
	private readonly Localization _l;
	private readonly BubbleAura _aura = new();
	private readonly CircleShape _ring = new();
	private readonly ScaleTransform _scale;
	private readonly TextBlock _tick;
	private readonly TextBlock _caption;
	private readonly WinStack _captionRow;
	private bool _isCopied;
	/// <summary>
	/// Counts successful copies; each Copy captures its own number so only the most recent delay
	/// may clear the copied state.
	/// </summary>
	private int _copies;
	/// <summary>
	/// The hover state last passed to the aura, so SpeakingChanged fires only when hover actually
	/// flips, not on every state change.
	/// </summary>
	private bool _auraHovered;

	/// A fixed copied state for previews that never call Copy.
	public bool? IsCopiedOverride { get; }

	public ShareLinkBubble(Uri url, double size, Localization l, bool? isCopiedOverride = null)
	{
		_url = url;
		_size = size;
		_l = l;
		IsCopiedOverride = isCopiedOverride;
		Width = size;
		Height = size;

		var geometry = new BubbleGeometry(size, Hue);

		var root = new Grid { Width = size, Height = size };
		root.Children.Add(_aura);
		_aura.Configure(size, Hue, false, false, gradient: Gradient);

		_ring.Fill = BubblePaint.Linear(Gradient);
		_ring.ShapeShadow = new ShadowSpec(geometry.ShadowColour, geometry.ShadowRadius, 0, geometry.ShadowOffset);
		root.Children.Add(_ring);

		var ringWidth = geometry.RingWidth;
		// Inner diameter inside the ring on both sides, e.g. size 100 and ring 6 give 88.
		var innerD = size - 2 * ringWidth;
		var inner = new Grid { Width = innerD, Height = innerD, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		// Snap the inner diameter to whole device pixels once the scale is known.
		inner.Loaded += (_, _) =>
		{
			// Without a XamlRoot there is no scale, so the unsnapped constructor size is kept.
			var scale = inner.XamlRoot?.RasterizationScale ?? 0;
			if (scale <= 0)
				return;
			var ring = geometry.RingWidth;
			// Each term is rounded to whole pixels before subtracting. E.g. size 100, ring 6,
			// scale 1.25: round(117.5)=118 minus round(7.5)=8 gives 110 pixels, which is 88 DIPs.
			var side = Math.Round((size - ring) * scale) - Math.Round(ring * scale);
			inner.Width = inner.Height = side / scale;
		};
		inner.Children.Add(new Ellipse { Fill = WebPaint.Brush(OKLCH.Color(0.13, 0.012, 280).OnLight(Tokens.Light.Surface)) });
		var innerStop = new GradientStop { Color = WebPaint.Color(OKLCH.Color(0.2, 0.014, 280).OnLight(Tokens.Light.Surface)), Offset = 0 };
		var outerStop = new GradientStop { Color = WebPaint.Color(OKLCH.Color(0.12, 0.012, 280).OnLight(Tokens.Light.Surface)), Offset = 0.7 };
		// Absolute mapping puts the wash centre at half the width and 40% of the height, a little
		// above the middle. The radius is 0.7 of the full bubble size, so the 0.7 outer stop falls
		// outside the disc.
		var inWash = new RadialGradientBrush
		{
			MappingMode = BrushMappingMode.Absolute,
			Center = new global::Windows.Foundation.Point(innerD * 0.5, innerD * 0.4),
			GradientOrigin = new global::Windows.Foundation.Point(innerD * 0.5, innerD * 0.4),
			RadiusX = size * 0.7,
			RadiusY = size * 0.7,
		};
		inWash.GradientStops.Add(innerStop);
		inWash.GradientStops.Add(outerStop);
		// Re-resolved by the theme follower below.
		var inner2 = OKLCH.Color(0.2, 0.014, 280).OnLight(Tokens.Light.Surface);
		var outer2 = OKLCH.Color(0.12, 0.012, 280).OnLight(Tokens.Light.Surface);
		inner.Children.Add(new Ellipse { Fill = inWash });
		// On theme changes the stop colours and the caption are re-applied without animation, so a
		// theme switch never shows a colour fade.
		AppTheme.Follow(this, () =>
		{
			innerStop.Color = WebPaint.Color(inner2);
			outerStop.Color = WebPaint.Color(outer2);
			UpdateCaption(animate: false);
		});

		var stack = new WinStack
		{
			Spacing = geometry.ShareLinkSpacing,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Microsoft.UI.Xaml.Thickness(geometry.ShareLinkPadding),
			UseLayoutRounding = false,
		};
		var glyph = new IconView(TaltenorIcon.Plus, geometry.ShareLinkGlyphSize)
		{
			Token = OKLCH.Color(0.85, 0.005, 280).OnLight(Tokens.Light.Text.Secondary),
			HorizontalAlignment = HorizontalAlignment.Center,
			UseLayoutRounding = false,
		};
		stack.Children.Add(glyph);
		var title = WebSurfaces.Text(_l["room.shareLink.title"], MacFace.Ui, geometry.ShareLinkTitleFontSize, OKLCH.Color(0.97, 0.005, 280).OnLight(Tokens.Light.Text.Primary), 600, italic: true, tracking: 0);
		title.HorizontalAlignment = HorizontalAlignment.Center;
		title.TextAlignment = TextAlignment.Center;
		stack.Children.Add(title);

		var chip = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Padding = new Microsoft.UI.Xaml.Thickness(geometry.ShareLinkChipPadding.Width, geometry.ShareLinkChipPadding.Height, geometry.ShareLinkChipPadding.Width, geometry.ShareLinkChipPadding.Height) };
		// The negative margins cancel the chip padding for the capsules only. The fill and
		// hairline span the whole padded chip while the URL text stays inset.
		var chipBleed = new Microsoft.UI.Xaml.Thickness(
			-geometry.ShareLinkChipPadding.Width,
			-geometry.ShareLinkChipPadding.Height,
			-geometry.ShareLinkChipPadding.Width,
			-geometry.ShareLinkChipPadding.Height
		);
		chip.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(OKLCH.Color(0.22, 0.018, 280).OnLight(Tokens.Light.Elevated).Opacity(0.6)), Margin = chipBleed });
		chip.Children.Add(new CapsuleShape { Stroke = WebPaint.Brush(Web.Hairline(0.08)), StrokeThickness = 0.5, Margin = chipBleed });
		var code = WebSurfaces.Text(ShareLinks.Display(url), MacFace.Mono, geometry.ShareLinkUrlFontSize, OKLCH.Color(0.78, 0.01, 280).OnLight(Tokens.Light.Text.Secondary), 500, italic: false, tracking: 0);
		// Long links are cut with an ellipsis; the full address is still available from the
		// tooltip set below.
		code.TextTrimming = TextTrimming.CharacterEllipsis;
		chip.Children.Add(code);
		stack.Children.Add(chip);

		var caption = geometry.ShareLinkCaptionFontSize;
		_captionRow = new WinStack { Orientation = Orientation.Horizontal, Spacing = caption * 0.3, HorizontalAlignment = HorizontalAlignment.Center };
		_tick = WebSurfaces.Text("✓", MacFace.Ui, caption, CopiedInk, 500, italic: false, tracking: 0);
		// Starts empty; the UpdateCaption call at the end of the constructor fills in the text and
		// colour.
		_caption = WebSurfaces.Text("", MacFace.Ui, caption, HintInk, 500, italic: false, tracking: 0);
		_captionRow.Children.Add(_tick);
		_captionRow.Children.Add(_caption);
		stack.Children.Add(_captionRow);

		inner.Children.Add(stack);
		root.Children.Add(inner);

		var focus = new CircleShape();
		root.Children.Add(focus);
		new FocusRing(this, focus, size / 2, Tokens.Colors.Accent);

		_scale = new ScaleTransform { CenterX = size / 2, CenterY = size / 2 };
		root.RenderTransform = _scale;

		Content = root;
		// Raw view keeps these texts out of the control and content views, so screen readers hear
		// only the button's own name.
		foreach (var text in new[] { title, code, _tick, _caption })
			AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
		ToolTipService.SetToolTip(this, url.AbsoluteUri);
		Click += (_, _) => Copy();
		UpdateCaption();
	}

	/// <summary>
	/// A non-null override always wins, which freezes previews in one state regardless of clicks.
	/// </summary>
	private bool ShowsCopied => IsCopiedOverride ?? _isCopied;
	private string SpokenLabel => ShowsCopied ? _l["room.shareLink.copiedAnnounce"] : _l.Format("room.shareLink.copy", _url.AbsoluteUri);

	// Hover scales the whole bubble, ring included.
	protected override void OnStateChanged(bool animate)
	{
		if (animate && _auraHovered != IsHovered)
			_aura.SpeakingChanged();
		_auraHovered = IsHovered;
		_aura.Configure(_size, Hue, IsHovered, false, gradient: Gradient);
		// Hover grows the bubble by 2% around its centre over 0.18 s, or instantly when not
		// animating.
		WebPaint.AnimateScale(_scale, IsHovered ? 1.02 : 1, animate ? 0.18 : 0);
	}

	private async void Copy()
	{
		// If the clipboard write fails, the caption stays on the hint and no timer starts.
		if (!Taltenor.App.Windows.TextClipboard.TrySet(_url.AbsoluteUri))
			return;

		_isCopied = true;
		// E.g. two clicks 0.5 s apart take numbers 1 and 2. The first delay ends, sees 1 ≠ 2 and
		// returns. The second clears the state 1.6 s after the second click.
		var copy = ++_copies;
		UpdateCaption();
		await System.Threading.Tasks.Task.Delay(CopiedFor);
		// A later copy keeps the confirmation up; its own timer settles it.
		if (copy != _copies)
			return;
		_isCopied = false;
		UpdateCaption();
	}

	private void UpdateCaption(bool animate = true)
	{
		var copied = ShowsCopied;
		_tick.Visibility = copied ? Visibility.Visible : Visibility.Collapsed;
		_caption.Text = copied ? _l["room.shareLink.copied"] : _l["room.shareLink.hint"];
		// The cast relies on the caption having been created with a SolidColorBrush foreground
		// that can be animated in place.
		WebPaint.AnimateColor((SolidColorBrush)_caption.Foreground, WebPaint.Color(copied ? CopiedInk : HintInk), animate ? 0.18 : 0);
		// The name is reset on every update so the UIA label follows the copied state, matching
		// what the peer's GetNameCore returns.
		AutomationProperties.SetName(this, SpokenLabel);
	}

	protected override AutomationPeer OnCreateAutomationPeer() =>
		new ShareLinkPeer(this);

	/// UIA name from the copied state, with the inner texts hidden from the tree.
	private sealed class ShareLinkPeer(ShareLinkBubble owner) : ButtonAutomationPeer(owner)
	{
		protected override string GetNameCore() => owner.SpokenLabel;
		/// <summary>
		/// No children are exposed, so the inner texts never appear under the button in the
		/// automation tree.
		/// </summary>
		protected override IList<AutomationPeer> GetChildrenCore() => [];
	}
}
