/*
 * Shows a Settings pane of integration cards, all rebuilt from an IntegrationsPaneModel that holds
 * the state. The constructor draws once, redraws when the localization changes, and can start the
 * model's load. Each PropertyChanged from the model queues a full redraw on the UI thread. Card
 * buttons pass API delegates back to the model: a connect button opens the URL the model returns
 * in the browser, and a disconnect button leaves the call to the model. When an activation source
 * is given, each Settings activation rereads the Figma status, but only while the pane is loaded.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using System.ComponentModel;
using System.Diagnostics;

namespace Taltenor.App.Settings;

sealed class IntegrationsPane : StackPanel {
	/// <summary>
	/// The model holds all provider state, and every draw reads it fresh; the pane keeps no other
	/// state apart from the localization.
	/// </summary>
	private readonly IntegrationsPaneModel _model;
	private readonly Localization _l;

	// Slack always gets a card; Notion, Google and Figma each get one
	// when they are configured.
	public IntegrationsPane (WorkspacesAPI api, Localization l, bool load = true,
		SettingsActivation? activation = null) {
		_l					  = l;
		_model				  = new IntegrationsPaneModel(api, l);
		Spacing				  = 24d;
		// The subscription is made before LoadAsync starts, so property changes raised by that
		// load reach OnModelChanged.
		_model.PropertyChanged += OnModelChanged;
		Redraw();
		LocalizationEnvironment.Follow(this, l, Redraw);
		// The task is discarded, so the pane follows the load only through PropertyChanged and the
		// redraws it causes.
		if (load) _ = _model.LoadAsync();

		// The Figma account status is read again on every Settings
		// activation, so it does not go stale while the pane sits open.
		if (activation != null) {
			// Removing the handler before adding it keeps one subscription if Loaded fires again,
			// so one activation cannot trigger two Figma reads.
			Loaded += (_, _) => {
				activation.Activated -= OnActivated;
				activation.Activated += OnActivated;
			};
			// Once detached, a pane that leaves the tree stops rereading; Loaded attaches the
			// handler again if the pane returns.
			Unloaded += (_, _) => activation.Activated -= OnActivated;
		}
	}

	/// <summary>
	/// Only the Figma status is read again here, not the whole model.
	/// </summary>
	private void OnActivated () => _model.LoadFigmaAsync();

	/// <summary>
	/// Model changes can come from async work, so the redraw is queued on this pane's
	/// DispatcherQueue; every property change queues its own redraw.
	/// </summary>
	private void OnModelChanged (object? sender, PropertyChangedEventArgs args) =>
		DispatcherQueue.TryEnqueue(Redraw);

	/// <summary>
	/// Construction, localization changes and model changes all rebuild through FocusCarry.Rebuild
	/// with Draw as the builder.
	/// </summary>
	private void Redraw () => FocusCarry.Rebuild(this, Draw);

	private void Draw () {
		// Every draw starts from an empty panel, so buttons, handlers and live regions are created
		// again each time.
		Children.Clear();
		// While loading, the spinner is the only child, and no cards or error are shown.
		if (_model.IsLoading) {
			MiniSpinner spinner = MiniSpinner.Small();
			spinner.Announce(_l["common.loading"]);
			Children.Add(spinner);
			return;
		}
		// Every status loads independently, so a provider (or the Figma account
		// read) resolving later refreshes the cards already on screen: their
		// badges and warnings follow the model's own observation.
		Children.Add(SlackCard());
		if (_model.NotionConfigured) Children.Add(NotionCard());
		if (_model.GoogleConfigured) Children.Add(GoogleCard());
		if (_model.FigmaConfigured) Children.Add(FigmaCard());
		if (_model.ShowsNoneCard) Children.Add(new WebCard(_l["settings.integrations.noneTitle"], _l["settings.integrations.noneBody"], 12d));
		// The error goes after the cards as a polite live region, so screen readers announce it
		// without interrupting.
		if (_model.Error is { } error) {
			TextBlock error_ = WebSurfaces.Text(error, MacFace.Ui, 12d, Web.DangerText, 400, true, 0d);
			LiveRegion.Set(error_, AutomationLiveSetting.Polite, true);
			Children.Add(error_);
		}
	}

	// MARK: Cards

	private WebCard SlackCard () {
		WebCard card = new(null, null, 14d);
		StackPanel column = Column(card);
		// Slack gets a badge only when connected; Notion, Google and Figma take their badge text
		// from the model.
		column.Children.Add(Heading(_l["settings.slackStatus.title"], _model.IsSlackConnected ? _l["settings.slackStatus.connected"] : null));
		column.Children.Add(Description(_l["settings.slackStatus.description"]));
		if (_model.IsSlackConnected)
			column.Children.Add(Disconnect(_l["settings.slackStatus.disconnect"], _l["settings.slackStatus.disconnectHint"],
				api => IntegrationsAPI.DisconnectSlackAsync(api)));
		else column.Children.Add(Connect(_l["settings.slackStatus.connect"], api => IntegrationsAPI.StartSlackConnectAsync(api)));
		return card;
	}

	private WebCard NotionCard () {
		WebCard card = new(null, null, 14d);
		StackPanel column = Column(card);
		column.Children.Add(Heading(_l["settings.notion.title"], _model.NotionBadge));
		// The export warning needs both a connection and a LastError, so an error left from a
		// disconnected provider stays hidden.
		if (_model.IsNotionConnected && _model.Notion?.LastError != null)
			column.Children.Add(Warning(_l["settings.notion.exportWarning"]));
		column.Children.Add(Description(_l["settings.notion.description"]));
		// A connected Notion card returns early with the page picker and disconnect controls; only
		// a card that is not connected gets the connect button.
		if (_model.IsNotionConnected) {
			StackPanel body = new() { Spacing = 16d };
			body.Children.Add(TargetPicker());
			body.Children.Add(Disconnect(_l["settings.notion.disconnect"], _l["settings.notion.disconnectHint"],
				api => IntegrationsAPI.DisconnectNotionAsync(api)));
			column.Children.Add(body);
			return card;
		}
		column.Children.Add(Connect(_l["settings.notion.connect"], api => IntegrationsAPI.StartNotionConnectAsync(api)));
		return card;
	}

	private WebCard GoogleCard () {
		WebCard card = new(null, null, 14d);
		StackPanel column = Column(card);
		column.Children.Add(Heading(_l["settings.google.title"], _model.GoogleBadge));
		if (_model.IsGoogleConnected && _model.Google?.LastError != null)
			column.Children.Add(Warning(_l["settings.google.exportWarning"]));
		column.Children.Add(Description(_l["settings.google.description"]));
		// Google and Figma build their buttons directly, and their hint key switches between the
		// disconnect and access texts with the connection state.
		StackPanel buttons = new() { Spacing = 6d };
		if (_model.IsGoogleConnected)
			buttons.Children.Add(DisconnectButton(_l["settings.google.disconnect"],
				api => IntegrationsAPI.DisconnectGoogleAsync(api), false));
		else
			buttons.Children.Add(ConnectButton(_l["settings.google.connect"],
				api => IntegrationsAPI.StartGoogleConnectAsync(api)));
		buttons.Children.Add(Hint(_l[_model.IsGoogleConnected ? "settings.google.disconnectHint" : "settings.google.accessHint"]));
		column.Children.Add(buttons);
		return card;
	}

	private WebCard FigmaCard () {
		WebCard card = new(null, null, 14d);
		StackPanel column = Column(card);
		column.Children.Add(Heading(_l["settings.figma.title"], _model.FigmaBadge));
		// The provider can revoke the grant outside Taltenor (account removal,
		// revoked connection). Surface it rather than keep claiming "Connected".
		if (_model.Figma?.AccessLost ?? false)
			column.Children.Add(Warning(_l["settings.figma.accessLost"]));
		column.Children.Add(Description(_l["settings.figma.description"]));
		StackPanel buttons = new() { Spacing = 6d };
		if (_model.IsFigmaConnected)
			buttons.Children.Add(DisconnectButton(_l["settings.figma.disconnect"],
				api => IntegrationsAPI.DisconnectFigmaAsync(api), true));
		else
			buttons.Children.Add(ConnectButton(_l["settings.figma.connect"],
				api => IntegrationsAPI.StartFigmaConnectAsync(api)));
		buttons.Children.Add(Hint(_l[_model.IsFigmaConnected ? "settings.figma.disconnectHint" : "settings.figma.accessHint"]));
		column.Children.Add(buttons);
		return card;
	}

	/// Taltenor targets ONE Notion page at a time, so the picker replaces
	/// the previous choice outright.
	private StackPanel TargetPicker () {
		StackPanel picker = new() { Spacing = 6d };
		StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8d };
		TextBlock label = WebSurfaces.Text(_l["settings.notion.targetLabel"], MacFace.Ui, 14d, Web.InkMuted);
		label.VerticalAlignment = VerticalAlignment.Center;
		TextBlock current = WebSurfaces.Text(_model.CurrentTargetTitle, MacFace.Ui, 14d, Web.Ink);
		current.VerticalAlignment = VerticalAlignment.Center;
		WebButton change = new() {
			Title = _model.IsPickingTarget
				? _l["settings.notion.targetClose"]
				: _l["settings.notion.targetChange"],
			Variant = WebButtonVariant.Ghost,
			Size = WebControlSize.Sm,
			Localization = _l,
		};
		// The model toggles the picker state, and the redraw that follows swaps the button title
		// and shows or hides the list.
		change.Pressed += () => _ = _model.ToggleTargetPickerAsync();
		row.Children.Add(label);
		row.Children.Add(current);
		row.Children.Add(change);
		picker.Children.Add(row);

		// When the picker is closed, only the label, the current title and the button are shown.
		if (!_model.IsPickingTarget) return picker;
		// If the picker is open but the page list is empty, a hint is shown instead of a list.
		if (_model.Pages.Count == 0) {
			picker.Children.Add(Hint(_l["settings.notion.targetEmpty"]));
			return picker;
		}
		// The list opens under the button, inside the card -- never as a
		// window of its own. Each row is a button of its own.
		StackPanel list = new() { Spacing = 4d };
		AutomationProperties.SetName(list, _l["settings.notion.targetLabel"]);
		foreach (NotionPage page in _model.Pages)
			list.Children.Add(new PageRow(page, page.Id == _model.Target,
				() => _ = _model.PickAsync(page)));
		picker.Children.Add(list);
		picker.Children.Add(Hint(_l["settings.notion.targetHint"]));
		return picker;
	}

	// MARK: Pieces

	private static StackPanel Column (WebCard card) {
		StackPanel column = new();
		// The column is attached to the card body before it is returned, so callers add children
		// to a column that is already in the card.
		card.Body.Children.Add(column);
		return column;
	}

	private static StackPanel Heading (string title, string? badge) {
		StackPanel row = new() {
			Orientation = Orientation.Horizontal,
			Spacing = 12d,
			Margin = new() { Bottom = 16d }
		};
		// The card title is the section's heading for screen reader users.
		TextBlock title_ = WebSurfaces.Text(title, MacFace.Display, 18d, Web.Ink, 500);
		title_.VerticalAlignment = VerticalAlignment.Center;
		// Setting the heading level here gives every card title the same level-2 heading.
		AutomationProperties.SetHeadingLevel(title_, AutomationHeadingLevel.Level2);
		row.Children.Add(title_);
		// A null badge leaves only the title in the row; any badge shown always uses the Success
		// tone.
		if (badge != null) row.Children.Add(new WebBadge(badge, WebBadge.Tone.Success, false));
		return row;
	}

	private static TextBlock Description (string text) {
		TextBlock text_ = WebSurfaces.Text(text, MacFace.Ui, 14d, Web.InkMuted, 400, true, 0d);
		text_.Margin = new() { Bottom = 16d };
		return text_;
	}

	private static TextBlock Warning (string text) {
		TextBlock text_ = WebSurfaces.Text(text, MacFace.Ui, 14d, Web.DangerText, 400, true, 0d);
		text_.Margin = new() { Bottom = 12d };
		// Warnings are polite live regions, so a warning that appears on a redraw is announced.
		LiveRegion.Set(text_, AutomationLiveSetting.Polite, true);
		return text_;
	}

	private static TextBlock Hint (string text) => WebSurfaces.Text(text, MacFace.Ui, 12d, Web.InkMuted, 400, true, 0d);

	private WebButton ConnectButton (
		string title,
		Func<WorkspacesAPI, Task<Uri>> start
	)
	{
		WebButton button = new() { Title = title, Localization = _l };
		button.Pressed += async () => {
			// Open the page the API hands back in the browser.
			if (await _model.ConnectUrlAsync(start) is { } url)
				Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
		};
		return button;
	}

	/// <summary>
	/// Connect only forwards to ConnectButton; Slack and Notion use it, while Google and Figma call
	/// ConnectButton directly.
	/// </summary>
	private WebButton Connect (string title, Func<WorkspacesAPI, Task<Uri>> start) => ConnectButton(title, start);

	private WebButton DisconnectButton (
		string title,
		Func<WorkspacesAPI, Task> disconnect,
		bool figmaOnly
	)
	{
		WebButton button = new() {
			Title = title,
			Variant = WebButtonVariant.Ghost,
			Size = WebControlSize.Sm,
			Localization = _l,
		};
		// The model runs the disconnect, and the pane changes only through the redraws its
		// property changes trigger.
		button.Pressed += () => _ = _model.DisconnectAsync(disconnect, figmaOnly);
		return button;
	}

	private StackPanel Disconnect (
		string title,
		string hint,
		Func<WorkspacesAPI, Task> disconnect
	) =>
		new() { Spacing = 6d, Children = { DisconnectButton(title, disconnect, false), Hint(hint) } };

	// MARK: Leaf classes

	private sealed class PageRow : PlainButton {
		public PageRow (NotionPage page, bool isCurrent, Action pick) {
			StackPanel text_ = new() {
				Orientation = Orientation.Horizontal,
				Spacing = 8d,
				Padding = new() { Top = 6d, Right = 8d, Bottom = 6d, Left = 8d }
			};
			IconView check = IconView.Create(TaltenorIcon.Check, 11, Tokens.Colors.Accent);
			// The check stays in the layout at zero opacity, so titles line up whether or not
			// their row is current.
			check.Opacity = isCurrent ? 1d : 0d; // Invisible when not current.
			check.VerticalAlignment = VerticalAlignment.Center;
			text_.Children.Add(check);
			TextBlock title = WebSurfaces.Text(page.Title, MacFace.Ui, 14d, Web.Ink);
			title.VerticalAlignment = VerticalAlignment.Center;
			text_.Children.Add(title);
			// A rounded-6 hover fill sits under the current row's content.
			Grid row = new();
			row.Children.Add(new ContinuousRectangle {
				Radius = 6d,
				CornerStyle = RoundedCornerStyle.Circular,
				Fill = WebPaint.Brush(Web.BgHover.Opacity(isCurrent ? 1d : 0d)),
			});
			row.Children.Add(text_);
			// The focus ring rides a squircle over the same row.
			ContinuousRectangle ring = new() {
				CornerStyle = RoundedCornerStyle.Circular,
				IsHitTestVisible = false,
			};
			row.Children.Add(ring);
			new FocusRing(this, ring, 6d, Tokens.Colors.Accent);

			Content = row;
			// The row spans the full width of the list.
			HorizontalAlignment = HorizontalAlignment.Stretch;
			// The row's content is a composed grid, so the page title is set as its accessible
			// name.
			AutomationProperties.SetName(this, page.Title);
			// A click only invokes the supplied action, which hands the page to the model's
			// PickAsync.
			Click += (_, _) => pick();
		}
	}
}
