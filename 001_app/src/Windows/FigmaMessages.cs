/*
 * Renders chat picture attachments as clipped tiles and draws a determinate progress bar. A
 * finished attachment tile subscribes to the session's image store and downloader while it is
 * loaded and unsubscribes when it is unloaded. It adds the picture once the store has it, and
 * recomputes the download button's look from hover, focus and download state. A pending upload
 * tile chooses its overlay once, from the upload's state at construction: a progress track, retry
 * and dismiss buttons, or nothing. It then dims the local thumbnail until the upload is staged or
 * settled. The track sizes its fill from its own width times a ratio.
 */
using System;
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>
/// A picture attachment inside a bubble: the picture on a clipped tile, with a
/// download button that shows on hover, on focus or while a download is busy.
/// </summary>
internal sealed partial class GalleryPictureTile : GroupGrid
{
	private readonly ChatAttachment _attachment;
	private readonly CallSession _session;
	private readonly Action _onDownloadFailed;
	private readonly PictureSurface _surface = new PictureSurface(4);
	private readonly OverPictureButton _download;
	/// <summary>
	/// Set by the first successful ShowPicture and never cleared, so the picture is added at most
	/// once.
	/// </summary>
	private FrameworkElement? _picture;
	// Pointer and focus combine into one intent - the affordances appear on
	// either axis and only leave when both leave.
	private bool _isHovered, _faded, _isFocused;

	public GalleryPictureTile(ChatAttachment attachment, CallSession session, Localization l, FrameworkElement clipOwner, Action onDownloadFailed)
	{
		_attachment = attachment;
		_session = session;
		_onDownloadFailed = onDownloadFailed;

		_surface.AddLayer(WebPaint.Brush(Web.TileFill));
		_surface.ClipTo(clipOwner, 14);
		Children.Add(_surface);

		// The attachment name is formatted into the localized download string, which is used as
		// the button's label.
		var pictureLabel = l.Format("chat.attachment.download", attachment.Name);
		_download = new OverPictureButton(pictureLabel, TaltenorIcon.DownloadTo, false)
		{
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(6)
		};
		// Progress of the download comes back through Downloads.PropertyChanged, which
		// OnDownloadsChanged handles only while the tile is loaded.
		_download.Click += (_, _) => _session.Downloads.Download(_attachment);
		// Keyboard focus keeps the button shown without a pointer over the tile.
		_download.GotFocus += (_, _) => { _isFocused = true; Update(); };
		_download.LostFocus += (_, _) => { _isFocused = false; Update(); };
		Children.Add(_download);

		// Hover needs a hit surface.
		Background = new SolidColorBrush(Colors.Transparent);
		// Only pointer changes animate the fade; focus and download changes go through the default
		// non-animated path.
		PointerEntered += (_, _) => { _isHovered = true; Update(animate: true); };
		PointerExited += (_, _) => { _isHovered = false; Update(animate: true); };

		AutomationProperties.SetName(this, attachment.Name);
		// Runs before loading so that a picture already in the store appears at once, and the
		// button starts hidden with no fade.
		ShowPicture();
		Update();
		// Detaching first keeps a repeated Loaded from subscribing twice. ShowPicture and Update
		// then catch changes missed while unloaded. Load asks the store for the image, and its
		// change notification reaches ShowPicture.
		Loaded += (_, _) => { var store = _session.ChatImages; store.PropertyChanged -= OnStoreChanged; _session.Downloads.PropertyChanged -= OnDownloadsChanged; store.PropertyChanged += OnStoreChanged; _session.Downloads.PropertyChanged += OnDownloadsChanged; ShowPicture(); Update(); store.Load(_attachment); };
		// Detaches from the session's stores while the tile is out of the tree.
		Unloaded += (_, _) => { _session.ChatImages.PropertyChanged -= OnStoreChanged; _session.Downloads.PropertyChanged -= OnDownloadsChanged; };
	}

	/// <summary>
	/// Read live from the downloader on each call, so every Update sees the current state.
	/// </summary>
	private bool IsBusy => DownloadText.IsBusy(_session.Downloads.State(_attachment.Id));

	private void OnStoreChanged(object? sender, PropertyChangedEventArgs args) => ShowPicture();

	private void OnDownloadsChanged(object? sender, PropertyChangedEventArgs args)
	{
		// Every downloader notification re-checks this attachment; whenever its state is Failed at
		// that moment, the failure callback runs.
		if (_session.Downloads.State(_attachment.Id) is Taltenor.Core.CallKitCore.FileDownloader.DownloadState.Failed) _onDownloadFailed();
		Update();
	}

	private void ShowPicture()
	{
		// If the store has no image yet this does nothing, and a later store notification retries.
		if (_picture is not null || _session.ChatImages.Image(_attachment.Id) is not ChatPicture picture) return;
		_picture = _surface.AddPicture(picture);
	}

	private void Update(bool animate = false)
	{
		// Any one of pointer, focus or a busy download keeps the button visible.
		var shown = _isHovered || _isFocused || IsBusy;
		// Fade duration is 0.12 when animating. Otherwise it is 0 until the first animated update
		// and 0.001 after it. For example, the constructor's Update uses 0; after a hover, a focus
		// change uses 0.001.
		_download.AnimateOpacity(shown ? 1.0 : 0, animate ? 0.12 : _faded ? 0.001 : 0);
		_faded |= animate;
		// Raw takes the hidden button out of the control view, so screen readers only reach it
		// while it is shown.
		AutomationProperties.SetAccessibilityView(_download, shown ? Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Control : Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
		// Disabled while busy so another click cannot start a second download; the timer glyph
		// marks the busy state.
		_download.IsEnabled = !IsBusy;
		_download.SetGlyph(IsBusy ? TaltenorIcon.Timer : TaltenorIcon.DownloadTo);
	}
}

/// <summary>The tile of a file that is still uploading: a progress track while
///   queued or uploading, retry and dismiss buttons once the upload failed.
///   The picture itself stays dimmed until the upload has landed.</summary>
internal sealed partial class PendingPictureTile : GroupGrid
{
	private readonly FileUploadCoordinator.PendingUpload _upload;
	private readonly CallSession _session;
	private readonly Localization _l;
	private readonly PictureSurface _surface = new PictureSurface(4);

	public PendingPictureTile(FileUploadCoordinator.PendingUpload upload, CallSession session, Localization l, FrameworkElement clipOwner)
	{
		_upload = upload;
		_session = session;
		_l = l;

		_surface.AddLayer(WebPaint.Brush(Web.TileFill));
		_surface.ClipTo(clipOwner, 14);
		Children.Add(_surface);

		AutomationProperties.SetName(this, upload.File.Name);
		// Staged and Settled match no case and get no overlay, only the picture.
		switch (upload.State)
		{
			case FileUploadCoordinator.PendingUpload.UploadState.Queued:
			case FileUploadCoordinator.PendingUpload.UploadState.Uploading:
				Children.Add(Progress());
				break;

			case FileUploadCoordinator.PendingUpload.UploadState.Failed:
			{
				var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				// The automation text joins the failure message with the retry word; both buttons
				// act on the upload by its Id.
				var retry = new OverPictureButton(
					_l.Format("chat.attachment.failed", upload.File.Name) + ". " + _l["chat.attachment.retry"],
					TaltenorIcon.Timer, true, _l["chat.attachment.retry"]);
				retry.Click += (_, _) => _session.Uploads.Retry(_upload.Id);
				var dismiss = new OverPictureButton(
					_l["chat.attachment.dismiss"] + " " + upload.File.Name,
					TaltenorIcon.Clear, true, _l["chat.attachment.dismiss"]);
				dismiss.Click += (_, _) => _session.Uploads.Dismiss(_upload.Id);
				actions.Children.Add(retry);
				actions.Children.Add(dismiss);
				Children.Add(actions);
				break;
			}
		}

		// The pixels themselves, dimmed until the upload has landed.
		Loaded += async (_, _) =>
		{
			// A null thumbnail leaves only the tile fill and any overlay.
			if (await LocalPicture.ThumbnailAsync(_upload.File.Path, 1200) is not { } image) return;
			// Landed state is read when the thumbnail arrives: 1 if staged or settled, otherwise
			// 0.45.
			_surface.AddPicture(image, PictureAnchor.Centre).Opacity = IsLanded ? 1 : 0.45;
		};
	}

	/// True once staged or settled - everywhere after a successful upload.
	private bool IsLanded => _upload.State is FileUploadCoordinator.PendingUpload.UploadState.Staged or FileUploadCoordinator.PendingUpload.UploadState.Settled;

	private FrameworkElement Progress()
	{
		// Clamped to 1 so an empty file cannot divide by zero.
		var total = Math.Max(_upload.File.SizeBytes, 1L);
		// Only the Uploading state carries a sent count; Queued shows 0.
		var sent = _upload.State is FileUploadCoordinator.PendingUpload.UploadState.Uploading uploading ? uploading.Sent : 0L;
		// Held to [0, 1]; for example, sent 1536 of 1024 gives 1.
		var ratio = Math.Min(1, Math.Max(0, (double)sent / total));
		// For example, 505 of 1000 gives 0.505, then 50.5, which rounds away from zero to 51.
		var percent = (int)Math.Round(ratio * 100, MidpointRounding.AwayFromZero);
		var bar = new ProgressTrack(ratio, Web.Ink.Opacity(.18)) { Height = 3, Margin = new Thickness(10, 0, 10, 10), VerticalAlignment = VerticalAlignment.Bottom };
		// Invariant culture formats the percent the same way whatever the current culture.
		AutomationProperties.SetName(bar, _l.Format("chat.attachment.uploadingAria", _upload.File.Name, percent.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		return bar;
	}
}

/// <summary>A determinate progress track: a filled capsule over a dim one.
///   Width is the concern of the caller; the ratio is settable for reuse.</summary>
public sealed partial class ProgressTrack : Grid
{
	/// <summary>
	/// Drawn after the dim track, so it sits on top; left alignment makes it grow from the left.
	/// </summary>
	private readonly CapsuleShape _fill = new CapsuleShape();

	public ProgressTrack(double ratio, TaltenorColor track)
	{
		// The ratio is not clamped here; Place only keeps the width from going negative.
		_ratio = ratio;
		Children.Add(new CapsuleShape { Fill = WebPaint.Brush(track) });
		_fill.Fill = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.DeepIndigo.Base);
		_fill.HorizontalAlignment = HorizontalAlignment.Left;
		Children.Add(_fill);
		// Before the first layout ActualWidth is 0, so the fill stays empty until sized; for
		// example, width 200 with ratio 0.25 gives 50.
		SizeChanged += (_, _) => Place();
	}

	/// <summary>
	/// Setting the ratio re-places the fill at once, using the current width.
	/// </summary>
	public double Ratio { get => _ratio; set { _ratio = value; Place(); } }
	private double _ratio;

	private void Place() => _fill.Width = Math.Max(0, ActualWidth * _ratio);

	/// <summary>
	/// A custom control element, so screen readers list the track with the name its caller sets.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => new TrackPeer(this);
	private sealed partial class TrackPeer : FrameworkElementAutomationPeer
	{
		public TrackPeer(ProgressTrack owner) : base(owner) { }
		protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
		protected override bool IsControlElementCore() => true;
	}
}
