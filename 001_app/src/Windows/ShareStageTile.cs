/*
 * Builds two parts of the screen-share stage: a tile button that stacks a fill, the share's video,
 * two captions, a border and a focus ring, and a header bar holding the status, back, screenshot
 * and stop controls. The tile keeps its current share and role. Its constructor and Update both
 * run Apply, which restyles every layer from the role, while Place only positions and sizes the
 * tile. The header's Update takes the share list, the pinned index and the local share ids, and
 * from them sets each control's visibility and the id that stop will act on. ScreenShareStage
 * helpers supply the role-dependent radii, widths, labels and visibility rules.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;
using Taltenor.Media.Rendering;
using static Taltenor.Core.Windows.ScreenShareStage;
using Color = Windows.UI.Color;

namespace Taltenor.App.Windows;

// One remote screen share on the stage, drawn as a grid cell, the pinned stage or a thumbnail.
internal sealed class ShareStageTile : PlainButton, IDisposable
{
	private readonly Grid _root = new();
	private readonly ContinuousRectangle _fill = new();
	private readonly ContinuousRectangle _border = new();
	private readonly FocusRing _focus;
	private readonly ContinuousRectangle _ring = new() { Visibility = Visibility.Collapsed };
	// One caption per role: a pill for the grid, a bar along the bottom for thumbnails.
	private readonly Grid _gridCaption = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(8) };
	private readonly TextBlock _gridCaptionText;
	private readonly Grid _barCaption = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Bottom };
	private readonly TextBlock _barCaptionText;

	private readonly Localization _l;
	/// <summary>
	/// Receives the share id when a tile that is not in the Spotlight role is clicked.
	/// </summary>
	private readonly Action<string> _onToggle;

	private ScreenShare _share;
	private TileRole _role;

	public ShareStageTile(ScreenShare share, TileRole role, Localization l, Action<string> onToggle)
	{
		_share = share;
		_role = role;
		_l = l;
		_onToggle = onToggle;
		HorizontalContentAlignment = HorizontalAlignment.Stretch;
		VerticalContentAlignment = VerticalAlignment.Stretch;

		Video = new ShareVideoView(share.Track, VideoShape.Box, VideoMode(role), "share stage", 0, Expected(share));

		_gridCaption.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Black(0.6)) });
		_gridCaptionText = Caption(12);
		_gridCaptionText.Margin = new(8, 2, 8, 2);
		_gridCaption.Children.Add(_gridCaptionText);
		_barCaption.Background = WebPaint.Brush(Black(0.5));
		_barCaptionText = Caption(10);
		_barCaptionText.Margin = new(6, 2, 6, 2);
		_barCaption.Children.Add(_barCaptionText);
		// Both caption texts are Raw so that screen readers do not announce the title apart from
		// the tile's own automation name.
		AutomationProperties.SetAccessibilityView(_gridCaptionText, AccessibilityView.Raw);
		AutomationProperties.SetAccessibilityView(_barCaptionText, AccessibilityView.Raw);

		// Later children draw above earlier ones, so the fill sits under the video, the captions
		// sit over it, and the border and focus ring draw on top.
		_root.Children.Add(_fill);
		_root.Children.Add(Video);
		_root.Children.Add(_gridCaption);
		_root.Children.Add(_barCaption);
		_root.Children.Add(_border);
		_root.Children.Add(_ring);
		Content = _root;
		// The ring draws into _ring, the topmost child, so it shows above the border; Apply sets
		// the same radius of 24 again on every call.
		_focus = new FocusRing(this, _ring, 24, Tokens.Colors.Accent.DarkValue);
		// The handler reads _role when the click happens, so a tile that Update later moves into
		// Spotlight stops toggling without re-subscribing.
		Click += (_, _) => { if (_role != TileRole.Spotlight) _onToggle(_share.Id); };
		Apply();
	}

	/// <summary>
	/// The rect last passed to Place; it keeps its default value until Place is first called.
	/// </summary>
	public CGRect Frame { get; private set; }

	public ShareVideoView Video { get; }

	public void Update(ScreenShare share, TileRole role)
	{
		// When the share compares equal and the role matches, nothing is done, so repeated calls
		// with the same data neither reassign the track nor restyle.
		if (Equals(share, _share) && role == _role) return;
		_share = share;
		_role = role;
		// The same video view stays in place; only its track and expected size change before Apply
		// restyles for the new role and title.
		Video.Track = share.Track;
		Video.ExpectedSize = Expected(share);
		Apply();
	}

	public void Place(CGRect rect, bool animate)
	{
		Frame = rect;
		// Left and top only take effect inside a Canvas parent; for example, rect (100, 40, 320,
		// 180) puts the tile at left 100 and top 40 with a size of 320 by 180.
		Canvas.SetLeft(this, rect.X);
		Canvas.SetTop(this, rect.Y);
		Width = rect.Width;
		Height = rect.Height;
		// Only the video view receives the animate flag; the tile's own position and size change
		// at once.
		Video.IsAnimating = animate;
	}

	// Every visual part follows the current role: corners, surface, video mode, border, caption and accessibility.
	private void Apply()
	{
		var role = _role;
		var radius = ScreenShareStage.CornerRadius(role);
		_fill.Radius = radius;
		_fill.Fill = WebPaint.BrushDark(Web.BgSurface.Opacity(SurfaceOpacity(role)));
		Video.Mode = VideoMode(role);
		Video.BoxCornerRadius = radius;
		_border.Radius = radius;
		_border.StrokeThickness = BorderWidth(role);
		// Only Grid and Thumbnail get a stroke brush, and any other role, such as Spotlight, gets
		// a null stroke, so its border width draws nothing.
		_border.Stroke = role switch
		{
			TileRole.Grid => WebPaint.BrushDark(Web.Hairline(0.15)),
			TileRole.Thumbnail => WebPaint.BrushDark(IsBorderAccent(role) ? Tokens.Colors.Accent : White(0.6)),
			_ => null,
		};
		// Both captions get the same title, but the lines below show at most one of them: the pill
		// in Grid, the bar in Thumbnail, and neither in any other role.
		var title = ShareTitle(_share, _l);
		_gridCaptionText.Text = title;
		_barCaptionText.Text = title;
		_gridCaption.Visibility = role == TileRole.Grid ? Visibility.Visible : Visibility.Collapsed;
		_barCaption.Visibility = role == TileRole.Thumbnail ? Visibility.Visible : Visibility.Collapsed;
		// A non-interactive tile leaves the tab order, becomes Raw to automation and has its name
		// cleared, so assistive tools pass over it.
		var interactive = IsTileButton(role);
		IsTabStop = interactive;
		AutomationProperties.SetAccessibilityView(this, interactive ? AccessibilityView.Content : AccessibilityView.Raw);
		AutomationProperties.SetName(this, interactive ? TileLabel(role, _share, _l) : "");
		_focus.SetRadius(24);
	}

	/// <summary>
	/// Dimensions are truncated to whole pixels, so 1919.7 by 1080 becomes 1919 by 1080; when the
	/// share has no dimensions, the result is null.
	/// </summary>
	private static VideoDimensions? Expected(ScreenShare share) => share.Dimensions is { } d
		? new VideoDimensions((int)d.Width, (int)d.Height) : null;
	private static TextBlock Caption(double size)
	{
		// A single line with no wrapping, trimmed with an ellipsis, so a long title cannot make
		// the caption taller.
		var text = WebSurfaces.Text("", MacFace.Ui, size, White(1), 400);
		text.TextWrapping = TextWrapping.NoWrap;
		text.TextTrimming = TextTrimming.CharacterEllipsis;
		text.MaxLines = 1;
		return text;
	}
	/// <summary>
	/// Channels are given on a 0 to 1 scale together with the matching hex string and an opacity.
	/// </summary>
	private static TaltenorColor Black(double opacity) => new(0, 0, 0, "#000000", opacity);
	private static TaltenorColor White(double opacity) => new(1, 1, 1, "#FFFFFF", opacity);

	/// <summary>
	/// Disposing the tile disposes its video view.
	/// </summary>
	public void Dispose() => Video.Dispose();
}

// The stage's header: back to grid, active-speaker headline, a screenshot capture, and stop sharing on our shares.
internal sealed class ShareStageHeader : Grid
{
	/// <summary>
	/// Sets the bar's height and both sides of the back button's square, so the back control is 32
	/// by 32.
	/// </summary>
	private const double PillHeight = 32;

	private readonly Localization _l;
	private readonly TextBlock _headline;
	private readonly string _live;
	private readonly IconView _grid;
	private readonly ShareScreenshotButton _camera;
	private readonly StopShareButton _stop;
	/// <summary>
	/// The pinned share's id while the stop button is shown; it is null otherwise, and then a stop
	/// click does nothing.
	/// </summary>
	private string? _stopShareId;

	/// <summary>
	/// Wraps the icon, headline and badge; Update gives it the headline and live label as one text.
	/// </summary>
	private readonly TextElement _status = new();
	private readonly PlainButton _back = new();
	private readonly Rectangle _backRule = Rule();
	private readonly Rectangle _cameraRule = Rule();
	private readonly Rectangle _stopRule = Rule();

	public ShareStageHeader(Localization l, Action onBackToGrid, Action onTakeScreenshot, Action<string> onStopShare)
	{
		_l = l;
		// This bar hangs over the stage and sizes to its content from the top left corner.
		HorizontalAlignment = HorizontalAlignment.Left;
		VerticalAlignment = VerticalAlignment.Top;
		Height = PillHeight;

		_live = l["room.stage.live"];
		var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(12, 0, 4, 0) };
		var icon = IconView.Create(TaltenorIcon.Video, 16, WebPaint.ColorDark(Tokens.Colors.Accent));
		icon.VerticalAlignment = VerticalAlignment.Center;
		status.Children.Add(icon);
		_headline = WebSurfaces.Text("", MacFace.Ui, 14, Web.InkSubtle.DarkValue, 400);
		_headline.VerticalAlignment = VerticalAlignment.Center;
		status.Children.Add(_headline);
		status.Children.Add(new WebBadge(_live, WebBadge.Tone.Accent, true) { VerticalAlignment = VerticalAlignment.Center });
		_status.Source = _headline;
		_status.Background = new SolidColorBrush(Colors.Transparent);
		_status.Children.Add(status);

		var backLabel = l["room.stage.backToGrid"];
		// The back icon follows hover: full ink when hovered, subtle ink otherwise.
		_grid = IconView.Create(TaltenorIcon.Grid, 16, BackColour());
		_grid.HorizontalAlignment = HorizontalAlignment.Center;
		_grid.VerticalAlignment = VerticalAlignment.Center;
		// The pill starts collapsed and is handed to the back button's FocusRing as its focus
		// shape.
		CapsuleShape pill = new() { Visibility = Visibility.Collapsed };
		Grid circle = new() { Width = PillHeight, Height = PillHeight };
		circle.Children.Add(_grid);
		circle.Children.Add(pill);
		_back.Content = circle;
		_back.VerticalAlignment = VerticalAlignment.Center;
		AutomationProperties.SetName(_back, backLabel);
		new FocusRing(_back, pill, 0, Tokens.Colors.Accent.DarkValue);
		TaltenorTooltip.Attach(_back, backLabel, TaltenorTooltip.Side.Bottom);
		// All four pointer events recompute the colour from IsHovered, so leaving by cancel or by
		// lost capture is handled as well as a normal exit.
		_back.PointerEntered += (_, _) => _grid.Color = BackColour();
		_back.PointerExited += (_, _) => _grid.Color = BackColour();
		_back.PointerCanceled += (_, _) => _grid.Color = BackColour();
		_back.PointerCaptureLost += (_, _) => _grid.Color = BackColour();
		_back.Click += (_, _) => onBackToGrid();

		_camera = new ShareScreenshotButton(l, onTakeScreenshot);
		// The id is read at click time, not when the button is built, so the click acts on the
		// share chosen by the latest Update.
		_stop = new StopShareButton(l, () => { if (_stopShareId is { } id) onStopShare(id); });

		StackPanel stage = new() { Orientation = Orientation.Horizontal, Height = PillHeight };
		stage.Children.Add(_status);
		stage.Children.Add(_backRule);
		stage.Children.Add(_back);
		stage.Children.Add(_cameraRule);
		stage.Children.Add(_camera);
		stage.Children.Add(_stopRule);
		stage.Children.Add(_stop);
		// The material surface is added first so that it sits behind the row of controls.
		Children.Add(new MaterialSurface(MacMaterials.ShareStageLight, SwatchShapeKind.Capsule));
		Children.Add(stage);
	}

	// Each button and the divider before it are shown and hidden together.
	public void Update(IReadOnlyList<ScreenShare> shares, int? pinned, IReadOnlySet<string> localShareIds, bool isTakingScreenshot)
	{
		var head = Taltenor.Core.Windows.ScreenShareStage.Headline(shares, pinned, _l);
		// The headline text is only assigned when it differs from the current text.
		if (_headline.Text != head) _headline.Text = head;
		// For a headline "H" and a live label "L", the status text becomes "H, L".
		_status.Text = head + ", " + _live;
		Show(_backRule, _back, Taltenor.Core.Windows.ScreenShareStage.ShowsBackToGrid(pinned, shares.Count));
		Show(_cameraRule, _camera, Taltenor.Core.Windows.ScreenShareStage.ShowsScreenshotButton(pinned, shares.Count));
		var canStop = Taltenor.Core.Windows.ScreenShareStage.ShowsStopShare(pinned, shares, localShareIds);
		// With pinned 1 and canStop true, the id is shares[1].Id; with no pinned index, the id is
		// null even if canStop is true.
		_stopShareId = canStop && pinned is { } index ? shares[index].Id : null;
		// When the stop button disappears while focused, focus moves to the screenshot button.
		var lostStop = !canStop && _stop.FocusState is not FocusState.Unfocused;
		Show(_stopRule, _stop, canStop);
		// Focus is moved only when the screenshot button is visible; otherwise focus is left where
		// the framework puts it.
		if (lostStop && _camera.Visibility is Visibility.Visible) _camera.Focus(FocusState.Keyboard);
		// The working state follows screenshot progress on every call, whether or not the button
		// is visible.
		_camera.IsWorking = isTakingScreenshot;
	}

	private static void Show(Rectangle rule, UIElement part, bool visible)
	{
		var collapsed = visible ? Visibility.Visible : Visibility.Collapsed;
		rule.Visibility = collapsed;
		part.Visibility = collapsed;
	}
	/// <summary>
	/// Reads IsHovered at call time, so it returns full ink while hovered and subtle ink otherwise.
	/// </summary>
	private Color BackColour() => WebPaint.ColorDark(_back.IsHovered ? Web.Ink : Web.InkSubtle);

	/// <summary>
	/// A 1 by 16 divider that never takes pointer input.
	/// </summary>
	private static Rectangle Rule() => new()
	{
		Width = 1, Height = 16, VerticalAlignment = VerticalAlignment.Center,
		Fill = WebPaint.BrushDark(Web.Hairline(0.12)), IsHitTestVisible = false,
	};
}
