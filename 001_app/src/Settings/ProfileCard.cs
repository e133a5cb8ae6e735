using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using CorePrefs = Taltenor.Core.Preferences.Preferences;
using Taltenor.Core.Settings;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Taltenor.App.Settings;

/// <summary>
/// Mirrors <c>ProfileCard</c>. The current user with the stock
/// upload / replace / remove avatar control (there is no avatar cropper on
/// Windows and no look to build one) and the profile fields: name, gender and
/// the two language selections, which are separate rows over the same codes
/// the web client stores.
/// </summary>
internal sealed class ProfileCard : Grid
{
	private readonly SettingsModels _models;
	private readonly Localization _l;
	private readonly StackPanel _content = new StackPanel();
	/// <summary>
	/// The last avatar failure, shown under the avatar controls. Only a successful upload clears
	/// it.
	/// </summary>
	private string? _error;
	private bool _isBusy;
	/// <summary>
	/// Null while no edit is in progress, so the field shows the server's name. Otherwise it holds
	/// the typed text, which a redraw puts back into the rebuilt field.
	/// </summary>
	private string? _nameDraft;
	private string? _nameError;

	public ProfileCard(SettingsModels models)
	{
		_models = models;
		_l = models.Localization;
		var shell = new WebCard(_l["settings.profile.title"], _l["settings.profile.subtitle"]);
		shell.Body.Children.Add(_content);
		Children.Add(shell);
		// Both subscriptions are dropped on Unloaded. The settings pane builds a new card on every
		// draw, and without this each old card would keep redrawing itself.
		models.Session.PropertyChanged += OnChanged;
		models.Preferences.PropertyChanged += OnChanged;
		Unloaded += delegate
		{
			models.Session.PropertyChanged -= OnChanged;
			models.Preferences.PropertyChanged -= OnChanged;
		};
		Redraw();
	}

	/// <summary>
	/// The redraw is queued on the card's dispatcher rather than run inside the handler, so it runs
	/// on the UI thread whichever thread raised the event.
	/// </summary>
	private void OnChanged(object? sender, PropertyChangedEventArgs args)
		=> DispatcherQueue.TryEnqueue(Redraw);

	/// <summary>
	/// Carry the focus to the rebuilt twin of what held it (`FocusCarry`). A
	/// profile change only repaints, so the field the user is typing in
	/// survives; for a change that rebuilds it, the keyboard focus this also
	/// has to hand over is the part a mirror does not get for free.
	/// </summary>
	private void Redraw() => FocusCarry.Rebuild(this, Draw);

	private void Draw()
	{
		_content.Children.Clear();
		var user = _models.Session.User;
		// Signed out, the card keeps its shell with an empty body.
		if (user is null) return;
		// One calm surface, exactly as the web `ProfileCard`: the avatar and its
		// controls, then name and gender, then the two languages. No second
		// background, no left aligned card title over it.
		var profile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
		profile.Children.Add(new WebAvatar(user.DisplayName, AppEnvironment.ResolveAvatarUrl(user.AvatarUrl)) { VerticalAlignment = VerticalAlignment.Center });
		var right = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
		var avatarActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		// While busy the upload button shows its loading state and the remove button is disabled,
		// so a second avatar request cannot be started until the first returns.
		var upload = new WebButton
		{
			Title = user.AvatarUrl is null ? _l["settings.profile.upload"] : _l["settings.profile.replace"],
			Icon = TaltenorIcon.Upload,
			Variant = WebButtonVariant.Secondary,
			Size = WebControlSize.Sm,
			IsLoading = _isBusy,
			Localization = _l,
		};
		upload.Pressed += PickAvatar;
		avatarActions.Children.Add(upload);
		if (user.AvatarUrl is not null)
		{
			var remove = new WebButton
			{
				Title = _l["settings.profile.remove"],
				Icon = TaltenorIcon.X,
				Variant = WebButtonVariant.Ghost,
				Size = WebControlSize.Sm,
				IsEnabled = !_isBusy,
				Localization = _l,
			};
			remove.Pressed += RemoveAvatar;
			avatarActions.Children.Add(remove);
		}
		right.Children.Add(avatarActions);
		right.Children.Add(WebSurfaces.Text(_l["settings.profile.avatarHint"], MacFace.Ui, 12, Web.InkMuted, 400, true));
		profile.Children.Add(right);
		_content.Children.Add(profile);
		var error = _error;
		if (error is not null)
		{
			var line = WebSurfaces.Text(error, MacFace.Ui, 12, Web.DangerText, 400, true);
			line.Margin = new Thickness(0, 8, 0, 0);
			// A failed avatar upload is news now that it arrived, the same way
			// the lobby's error text announces.
			LiveRegion.Set(line, AutomationLiveSetting.Polite);
			_content.Children.Add(line);
		}
		var more = new StackPanel { Spacing = 16, Padding = new Thickness(0, 20, 0, 0) };
		var moreSurface = new Grid { Margin = new Thickness(0, 20, 0, 0) };
		moreSurface.Children.Add(new Rectangle { Height = 1, VerticalAlignment = VerticalAlignment.Top, Fill = WebPaint.Brush(Web.Hairline(0.08)) });
		moreSurface.Children.Add(more);
		// The edit drafts on every keystroke and commits on focus loss or
		// Enter - the web's `onBlur` plus `onKeyDown` - rather than committing
		// per character, which `UpdateProfileAsync` + `RefreshUserAsync` would
		// turn into a round trip and a full redraw for each one. Escape
		// discards the draft back to what the server has.
		var saved = user.Name ?? string.Empty;
		// The draft wins over the saved name, so a redraw from another preference change does not
		// wipe what is being typed.
		var name = new WebInput { Label = _l["settings.profile.name"], Text = _nameDraft ?? saved, ErrorText = _nameError };
		name.TextChanged += next =>
		{
			_nameDraft = next;
			// The first keystroke after a failed save clears the error text without a redraw.
			if (_nameError is not null) { _nameError = null; name.ErrorText = null; }
		};
		name.Submitted += () => CommitName(saved);
		name.FocusLost += () => CommitName(saved);
		// Escape resets the draft without a request or a redraw. A later focus loss then finds no
		// draft and does nothing.
		name.Escaped += () => { _nameDraft = null; name.Text = saved; };
		more.Children.Add(name);
		// Gender chooser: one calm row, "Not set" by default until the user
		// picks Female or Male, following `ProfileCard.tsx`.
		var genderRow = new StackPanel { Spacing = 6 };
		var genderLabelText = WebSurfaces.Text(_l["settings.profile.gender"], MacFace.Ui, 14, Web.InkSubtle, 500, false);
		AutomationProperties.SetAccessibilityView(genderLabelText, AccessibilityView.Raw);
		genderRow.Children.Add(genderLabelText);
		// Any stored value other than Male or Female shows as None, with no segment selected.
		var gender = _models.Preferences.Preferences.Gender switch
		{
			Gender.Male => GenderChoice.Male,
			Gender.Female => GenderChoice.Female,
			_ => GenderChoice.None,
		};
		// Only Male and Female are offered, so once a gender is picked it cannot be set back to
		// None from here.
		var genderToggle = new WebSegmentedControl<GenderChoice>(new[]
		{
			(GenderChoice.Male, _l["settings.profile.genderMale"]),
			(GenderChoice.Female, _l["settings.profile.genderFemale"]),
		}, gender, _l["settings.profile.gender"]);
		genderToggle.SelectionChanged += choice =>
		{
			// Anything other than Female is stored as Male.
			var next = choice == GenderChoice.Female ? Gender.Female : Gender.Male;
			// The update task is discarded and no failure is handled in this card.
			_ = _models.Preferences.UpdateAsync(p => p with { Gender = next });
		};
		genderRow.Children.Add(genderToggle);
		more.Children.Add(genderRow);
		var languages = AppLanguageExtensions_All().Select(language =>
			(language, label: language.DisplayName())).ToList();
		// Two language preferences, the UI's `AppLanguage` drives the
		// chrome the same way the WPF effective language does, while
		// `PhraseLanguage` only drives what translated chat and suggestion
		// cards switch into.
		var prefs = _models.Preferences.Preferences;
		// The stored language, or the current localization culture when none is stored, as
		// resolved by EffectiveLanguage.Of.
		var uiLanguage = EffectiveLanguage.Of(prefs.Language, CultureInfo.GetCultureInfo(_l.Language.RawValue()));
		var language = new WebSelect<AppLanguage>(_l["settings.profile.language"], languages, uiLanguage);
		language.SelectionChanged += next =>
			_ = _models.Preferences.UpdateAsync(p => p with { Language = next });
		more.Children.Add(language);
		// An unset phrase language shows the UI language. Picking either one never changes the
		// other.
		var phraseLanguage = new WebSelect<AppLanguage>(_l["settings.profile.phraseLanguage"], languages, prefs.PhraseLanguage ?? uiLanguage);
		phraseLanguage.SelectionChanged += next =>
			_ = _models.Preferences.UpdateAsync(p => p with { PhraseLanguage = next });
		more.Children.Add(phraseLanguage);
		var theme = new StackPanel { Spacing = 6 };
		var themeLabelText = WebSurfaces.Text(_l["settings.profile.theme"], MacFace.Ui, 14, Web.InkSubtle, 500, false);
		AutomationProperties.SetAccessibilityView(themeLabelText, AccessibilityView.Raw);
		theme.Children.Add(themeLabelText);
		// With no theme stored on the account, the segment shows whatever the theme controller is
		// using now.
		var themeToggle = new WebSegmentedControl<ThemePreference>(new[]
		{
			(ThemePreference.Automatic, _l["settings.profile.themeAutomatic"]),
			(ThemePreference.Light, _l["settings.profile.themeLight"]),
			(ThemePreference.Dark, _l["settings.profile.themeDark"]),
		}, prefs.Theme ?? ThemeController.Shared.Preference, _l["settings.profile.theme"]);
		themeToggle.SelectionChanged += next =>
		{
			// Colour the app the moment the user picks it, then remember it on
			// the account, the way a web change reaches the device.
			ThemeController.Shared.Use(next);
			_ = _models.Preferences.UpdateAsync(p => p with { Theme = next });
		};
		theme.Children.Add(themeToggle);
		more.Children.Add(theme);
		_content.Children.Add(moreSurface);
	}

	// Offered in the app's own language order rather than enum order, so the
	// list reads as the web client's `languages.ts` does.
	private static IEnumerable<AppLanguage> AppLanguageExtensions_All()
		=> Localization.Available;

	/// <summary>
	/// Save the drafted name if it differs, refusing an empty one outright. A
	/// focus loss with nothing typed, or one that left the field as it was, is
	/// a no-op rather than a round trip.
	/// </summary>
	private async void CommitName(string saved)
	{
		var draft = _nameDraft;
		if (draft is null) return;  // a stale focus loss, after Enter already committed
		var trimmed = draft.Trim();
		// A blank or unchanged name sends nothing. An all-space entry is refused and the field
		// falls back to the saved name.
		if (trimmed.Length == 0 || trimmed == saved)
		{
			_nameDraft = null;      // puts an emptied field back to what the server has
			Redraw();
			return;
		}
		try
		{
			// The trimmed text is what gets saved.
			await _models.Api.UpdateProfileAsync(trimmed);
			await _models.Session.RefreshUserAsync();
			_nameError = null;
		}
		catch (Exception ex) when (ex is APIError or HttpRequestException or TaskCanceledException or JsonException)
		{
			// Only these network and parsing failures become the inline error. Other exception
			// types are not caught here.
			_nameError = _l["settings.profile.nameFailed"];
		}
		// The draft is dropped on failure too, so the field shows the server's name with the error
		// beneath it.
		_nameDraft = null;
		Redraw();
	}

	private async void PickAvatar()
	{
		// Busy is set and drawn before the picker opens.
		_isBusy = true;
		Redraw();
		try
		{
			// The picker and the compression are one action shared across the
			// three clients; where one fails, nothing is sent.
			if (await AvatarPicker.PickAndEncodeAsync(this) is { } dataUrl)
			{
				// Reached only with an encoded image. A cancelled pick sends nothing and leaves
				// any earlier error in place.
				await _models.Api.SetAvatarAsync(dataUrl);
				await _models.Session.RefreshUserAsync();
				_error = null;
			}
		}
		catch (Taltenor.Core.Settings.AvatarPicker.FailureException failure)
		{
			_error = _l[Taltenor.Core.Settings.AvatarPicker.ErrorKey(failure.Failure)];
		}
		catch (Exception ex) when (ex is APIError or HttpRequestException or TaskCanceledException or JsonException)
		{
			_error = _l["settings.profile.uploadFailed"];
		}
		_isBusy = false;
		Redraw();
	}

	private async void RemoveAvatar()
	{
		_isBusy = true;
		Redraw();
		// A failed remove shows no error text.
		try { await _models.Api.RemoveAvatarAsync(); }
		catch (Exception ex) when (ex is APIError or HttpRequestException or TaskCanceledException) { }
		// Refresh regardless: a remove that failed on the wire may still
		// have landed.
		await _models.Session.RefreshUserAsync();
		_isBusy = false;
		Redraw();
	}
}
