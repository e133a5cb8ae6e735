using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using System.ComponentModel;

namespace Taltenor.App.Settings;

/// <summary>
/// Mirrors <c>AudioSettingsCard.tsx</c> and <c>VideoSettingsCard.tsx</c>: one
/// calm white card with a static eyebrow, then a selector per device class in
/// the same white field and rx 8 as every other settings control. The selectors
/// outside a call choose the device the next call uses;
/// inside one they switch the running device, the web's onMicrophoneChanged /
/// onVideoDeviceChanged path, so the call carries on over the new device.
/// </summary>
internal static class DeviceCards
{
	private const string Eyebrow = "settings.devices.eyebrow", Subtitle = "settings.devices.subtitle";

	/// <summary>
	/// The picker value of the system-default row. A selection of it maps to a null device id.
	/// </summary>
	private const string SystemDefault = "";

	/// <summary>
	/// Yields four elements in order: the devices card, the idle-music switch, the video card and
	/// the push-to-talk switch.
	/// </summary>
	public static IEnumerable<FrameworkElement> Build(SettingsModels models)
	{
		// The card's own head comes from the card; every control follows it.
		var audio = new WebCard(models.Localization[Eyebrow], models.Localization[Subtitle]) { Width = 560 };
		var microphone = DevicePicker(models, models.Localization["settings.devices.microphone"],
			DeviceKind.Microphone, models.Devices.Microphones);
		var speaker = DevicePicker(models, models.Localization["settings.devices.speaker"],
			DeviceKind.Speaker, models.Devices.Speakers);
		var camera = DevicePicker(models, models.Localization["settings.devices.camera"],
			DeviceKind.Camera, models.Devices.Cameras);
		Microsoft.UI.Xaml.Controls.TextBlock? noticeLine = null;
		audio.Body.Children.Add(microphone);
		audio.Body.Children.Add(speaker);
		audio.Body.Children.Add(camera);
		// The web's `deviceNotice`, live during a call: when the chosen device
		// fails and the picture falls back to another camera, say so instead of
		// leaving the selector silently displaying a device that is not running.
		var audioStack = (StackPanel)audio.Body;

		// Follow the same device lists the call picks from; a change while the
		// page is open is reflected live.
		models.Devices.PropertyChanged += Changed;
		models.DeviceSettings.PropertyChanged += Changed;
		// Declared early because PrefsChanged captures it. It is assigned below, before it is
		// yielded.
		WebSwitch idleMusic = null!;
		models.Preferences.PropertyChanged += PrefsChanged;
		if (models.Call is { } activeCall) activeCall.PropertyChanged += Changed;
		void Changed(object? sender, PropertyChangedEventArgs args)
		{
			// From the call, only DeviceNotice matters; other call changes are ignored. A null
			// sender is the catch-up on load.
			if (sender is not null && sender == models.Call && args.PropertyName != nameof(CallSession.DeviceNotice))
			{
				return;
			}

			(audio as DependencyObject).DispatcherQueue.TryEnqueue(() =>
			{
				// A null selection shows as the system-default row.
				microphone.Update(Items(models, models.Devices.Microphones), models.DeviceSettings.Selection(DeviceKind.Microphone) ?? "");
				speaker.Update(Items(models, models.Devices.Speakers), models.DeviceSettings.Selection(DeviceKind.Speaker) ?? "");
				camera.Update(Items(models, models.Devices.Cameras), models.DeviceSettings.Selection(DeviceKind.Camera) ?? "");
				var notice = models.Call?.DeviceNotice;
				// The notice line is added once and removed when the notice clears. An unchanged
				// notice is not reassigned.
				if (notice is null && noticeLine is not null)
				{
					audioStack.Children.Remove(noticeLine);
					noticeLine = null;
				}
				else if (notice is not null && noticeLine is null)
				{
					noticeLine = WebSurfaces.Text(notice,
						MacFace.Ui, 12, Web.WarningText, 400, true);
					audioStack.Children.Insert(2, noticeLine);
				}
				else if (notice is not null && noticeLine is not null && noticeLine.Text != notice)
					noticeLine.Text = notice;
			});
		}

		// Returning to the page subscribes again and catches up on whatever
		// changed while it was away.
		audio.Loaded += (_, _) =>
		{
			// Removing before adding keeps exactly one subscription, however many times Loaded
			// fires, including the first time after the subscriptions made above.
			models.Devices.PropertyChanged -= Changed;
			models.DeviceSettings.PropertyChanged -= Changed;
			models.Preferences.PropertyChanged -= PrefsChanged;
			models.Devices.PropertyChanged += Changed;
			models.DeviceSettings.PropertyChanged += Changed;
			models.Preferences.PropertyChanged += PrefsChanged;
			// The call read at load time, which may not be the one present when the card was
			// built.
			if (models.Call is { } call)
			{
				call.PropertyChanged -= Changed;
				call.PropertyChanged += Changed;
			}
			// Brings lists, selections and the notice up to date after the time away.
			Changed(null, new PropertyChangedEventArgs(null));
		};
		// Dropping the handlers lets the models stop holding the page while it is away.
		audio.Unloaded += (_, _) =>
		{
			models.Devices.PropertyChanged -= Changed;
			models.DeviceSettings.PropertyChanged -= Changed;
			models.Preferences.PropertyChanged -= PrefsChanged;
			if (models.Call is { } c) c.PropertyChanged -= Changed;
		};

		// The standalone control below the devices card: whether a hold starts
		// music, kept apart so it no longer hangs under the device selectors.
		// The screen builds its own card around this control.
		idleMusic = new WebSwitch(models.Localization["settings.audio.idleMusic"],
			models.Preferences.Preferences.IdleMusic)
		{ Tooltip = models.Localization["settings.audio.idleMusicHint"] };
		// The save is awaited, so the call refresh reads the new value.
		idleMusic.Toggled += async next =>
		{
			await models.Preferences.UpdateAsync(p => p with { IdleMusic = next });
			// Starting or stopping the music is the call's job; a call already
			// on hold follows at once.
			models.Call?.RefreshIdleMusic();
		};
		void PrefsChanged(object? sender, PropertyChangedEventArgs args)
		{
			// Only a replacement of the whole preferences value is followed.
			if (args.PropertyName != nameof(models.Preferences.Preferences)) return;
			(audio as DependencyObject).DispatcherQueue.TryEnqueue(() =>
				idleMusic.IsOn = models.Preferences.Preferences.IdleMusic);
		}
		yield return audio;
		yield return idleMusic;

		// The web Video card: the picture's mirror and view, each its own
		// switch. Mirror only flips what the call shows - the web's
		// `updateLocalVideo` path - and the video preference the call placer
		// already honours.
		var video = new WebCard(models.Localization["settings.video.title"]);
		var mirrored = new WebSwitch(models.Localization["settings.video.mirror"],
			models.DeviceSettings.IsMirrored) { Tooltip = models.Localization["settings.video.mirrorHint"] };
		mirrored.Toggled += next => models.DeviceSettings.IsMirrored = next;
		video.Body.Children.Add(mirrored);
		var pushToTalk = new WebSwitch(models.Localization["settings.audio.pushToTalk"],
			models.DeviceSettings.IsPushToTalkEnabled)
		{
			Tooltip = models.Localization["settings.audio.pushToTalkEnabledHint"],
		};
		pushToTalk.Toggled += next => models.DeviceSettings.IsPushToTalkEnabled = next;
		yield return video;
		// Push-to-talk is yielded as its own element, not inside the video card.
		yield return pushToTalk;
	}

	/// <summary>
	/// The system-default row always comes first. Two microphones give three rows.
	/// </summary>
	private static List<(string, string)> Items(SettingsModels models, IReadOnlyList<DeviceOption> options)
	{
		var items = new List<(string, string)>
		{
			(string.Empty, models.Localization["settings.deviceSelect.systemDefault"]),
		};
		items.AddRange(options.Select(option => (option.Id, option.Name)));
		return items;
	}

	/// <summary>Switches the running device during a call, else saves the
	/// next-call choice.</summary>
	private static WebSelect<string> DevicePicker(
		SettingsModels models, string title, DeviceKind kind, IReadOnlyList<DeviceOption> options)
	{
		var items = Items(models, options);
		var picker = new WebSelect<string>(title, items,
			models.DeviceSettings.Selection(kind) ?? SystemDefault);
		picker.SelectionChanged += value =>
		{
			var id = value.Length == 0 ? null : value;
			// During a call, the running device is switched and the next-call choice is left as it
			// was. The speaker branch covers any kind other than microphone and camera.
			if (models.Call is { } call)
			{
				switch (kind)
				{
					case DeviceKind.Microphone: _ = call.SelectMicrophoneAsync(id); break;
					case DeviceKind.Camera: _ = call.SelectCameraAsync(id); break;
					default: call.SelectSpeaker(id); break;
				}
				return;
			}
			switch (kind)
			{
				case DeviceKind.Microphone: models.DeviceSettings.MicrophoneId = id; break;
				case DeviceKind.Camera: models.DeviceSettings.CameraId = id; break;
				default: models.DeviceSettings.SpeakerId = id; break;
			}
		};
		{ return picker; }
	}
}
