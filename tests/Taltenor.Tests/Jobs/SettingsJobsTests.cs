/*
 * Runs the settings window's jobs against a signed-in app. These cover the profile name and
 * avatar, preferences and the language that follows them, idle music, and connecting an
 * integration and picking its page. Two checks need no server: the emulation notice and the app
 * key mapping. Each server-backed test saves through the API or a PreferencesStore, then reads
 * back through a session refresh or a second store, so a pass shows the value reached the server.
 * GermanLayout and SquareCodec give the key and avatar code fixed answers, so neither needs a real
 * keyboard or image decoder.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Updates;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>The settings window's jobs through the core parts its cards call, as the app joins them.</summary>
public class SettingsJobsTests
{
    /// <summary>
    /// One account is shared by every server-backed test in the class.
    /// </summary>
    private const string Email = "cleo@taltenor.test", Password = "cleo-password-1";

    [Fact]
    public async Task A_new_name_and_avatar_are_saved_and_the_avatar_removed()
    {
        await using var app = await StartAsync();
        await app.SignInAsync(Email, Password);
        // Six hex characters from a new GUID make the name differ each run, so the check below
        // can't pass on a value left from before.
        var name = "Cleo " + Guid.NewGuid().ToString("N")[..6];

        // ProfileCard: PATCH /me, then the session's user is read again.
        await app.Api.UpdateProfileAsync(name);
        // The user is read again before the check, so the assertion compares what the server
        // returns.
        await app.Session.RefreshUserAsync();
        Assert.Equal(name, app.Session.User?.DisplayName);

        // The picked picture, encoded by AvatarPicker, is PUT and then DELETEd.
        var dataUrl = AvatarPicker.Encode([1, 2, 3], new SquareCodec());
        Assert.StartsWith("data:image/jpeg;base64,", dataUrl);
        await app.Api.SetAvatarAsync(dataUrl);
        await app.Session.RefreshUserAsync();
        Assert.NotNull(app.Session.User?.AvatarUrl);
        // After the DELETE and another refresh, AvatarUrl is null again.
        await app.Api.RemoveAvatarAsync();
        await app.Session.RefreshUserAsync();
        Assert.Null(app.Session.User?.AvatarUrl);
    }

    [Fact]
    public async Task Profile_notification_and_camera_choices_are_saved_and_the_language_followed()
    {
        await using var app = await StartAsync();
        await app.SignInAsync(Email, Password);
        var l = new Localization(AppLanguage.En);
        // This store is given the localization so a saved language can reach it; AccountLanguage
        // ties the two together and is disposed when the test ends.
        var preferences = new PreferencesStore(new PreferencesAPI(app.Client, app.Session.AccessTokenForRequestAsync), localization: l);
        using var language = new AccountLanguage(preferences, l);
        await preferences.LoadAsync();
        // Apply after LoadAsync puts the loaded language into the localization before any update.
        language.Apply();

        // One update changes several fields at once; the with expressions copy everything else,
        // including the rest of CameraEffects.
        await preferences.UpdateAsync(p => p with
        {
            Gender = Gender.Female, Language = AppLanguage.De, PhraseLanguage = AppLanguage.Fr, Theme = ThemePreference.Dark,
            MeetingNotesEmails = false, ProductUpdateEmails = true, SlackStatusEnabled = false,
            CameraEffects = p.CameraEffects with { Background = BackgroundEffect.BlurValue },
        });
        Assert.Null(preferences.LastError);
        // The localization already follows the new language when UpdateAsync returns.
        Assert.Equal(AppLanguage.De, l.Locale);

        // A second store with no localization reads fresh from the server, showing the values were
        // saved and not only held in memory.
        var reloaded = new PreferencesStore(new PreferencesAPI(app.Client, app.Session.AccessTokenForRequestAsync));
        await reloaded.LoadAsync();
        var saved = reloaded.Preferences;
        Assert.Equal((Gender.Female, AppLanguage.De, AppLanguage.Fr, ThemePreference.Dark),
            (saved.Gender, saved.Language, saved.PhraseLanguage, saved.Theme));
        Assert.Equal((false, true, false), (saved.MeetingNotesEmails, saved.ProductUpdateEmails, saved.SlackStatusEnabled));
        Assert.Equal(BackgroundEffect.BlurValue, saved.CameraEffects.Background);

        // Back to English, followed again.
        await preferences.UpdateAsync(p => p with { Language = AppLanguage.En });
        Assert.Equal(AppLanguage.En, l.Locale);

        // An edit made while the first read is out wins, and the store is loaded all the same.
        var racing = new PreferencesStore(new PreferencesAPI(app.Client, app.Session.AccessTokenForRequestAsync));
        // The load is started but not awaited, so the update runs while the first read is still
        // out.
        var load = racing.LoadAsync();
        await racing.UpdateAsync(p => p with { IdleMusic = !p.IdleMusic });
        await load;
        // Only IsLoaded is checked: the store finished loading despite the overlapping edit.
        Assert.True(racing.IsLoaded);
    }

    [Fact]
    public async Task Idle_music_follows_the_preference_and_is_saved_on_the_server()
    {
        await using var parts = await CallParts.StartAsync(Email, Password);
        // CallParts.StartAsync has already loaded the preferences.
        Assert.True(parts.Preferences.IsLoaded);

        // Flipping the current value works whichever value the account holds.
        var was = parts.Preferences.Preferences.IdleMusic;
        await parts.Preferences.UpdateAsync(p => p with { IdleMusic = !was });
        // The call's idle music follows the store as soon as the update returns.
        Assert.Equal(!was, parts.Call.IsIdleMusicEnabled());
        var reloaded = new PreferencesStore(new PreferencesAPI(parts.App.Client, parts.App.Session.AccessTokenForRequestAsync));
        await reloaded.LoadAsync();
        Assert.Equal(!was, reloaded.Preferences.IdleMusic);
    }

    [Fact]
    public async Task Integrations_connect_pick_the_notion_page_and_disconnect()
    {
        await using var app = await StartAsync();
        await app.SignInAsync(Email, Password);
        var pane = new IntegrationsPaneModel(app.Api, new Localization(AppLanguage.En));
        await pane.LoadAsync();
        Assert.False(pane.IsNotionConnected);

        // Connect opens the provider's page; accepting there connects the account.
        var authorize = await pane.ConnectUrlAsync(IntegrationsAPI.StartNotionConnectAsync);
        using (var browser = new HttpClient()) (await browser.GetAsync(authorize)).EnsureSuccessStatusCode();
        await pane.LoadAsync();
        Assert.True(pane.IsNotionConnected);

        await pane.ToggleTargetPickerAsync();
        // Pages are filled by opening the target picker; the last one is picked.
        var page = pane.Pages[^1];
        await pane.PickAsync(page);
        // After a reload, both the Notion record and the pane's current title report the picked
        // page.
        await pane.LoadAsync();
        Assert.Equal(page.Title, pane.Notion?.TargetPageTitle);
        Assert.Equal(page.Title, pane.CurrentTargetTitle);

        // DisconnectAsync clears IsNotionConnected without a reload.
        await pane.DisconnectAsync(IntegrationsAPI.DisconnectNotionAsync);
        Assert.False(pane.IsNotionConnected);
    }

    [Fact]
    public void Only_an_x64_build_on_an_arm_pc_is_told_of_the_arm_build()
    {
        // Only an X64 build on an Arm64 machine gives true; X64 on AMD64 and an Arm64 build on
        // Arm64 both give false.
        Assert.True(Emulation.IsX64BuildOnArm(Architecture.X64, Emulation.MachineArm64));
        Assert.False(Emulation.IsX64BuildOnArm(Architecture.X64, Emulation.MachineAmd64));
        Assert.False(Emulation.IsX64BuildOnArm(Architecture.Arm64, Emulation.MachineArm64));
        Assert.EndsWith("the Arm build would be faster (D19)", Emulation.Describe(Architecture.X64, Emulation.MachineArm64));
    }

    [Fact]
    public void The_app_keys_run_their_commands_through_the_layout_and_the_cheat_sheet_names_them()
    {
        // Command maps a key and its modifiers to a command, or null when none matches: an extra
        // Alt or a missing Ctrl both give null below.
        Assert.Equal(AppMenuCommand.OpenSettings, AppMenuKeys.Command(AppMenuKeys.Comma, control: true, shift: false, alt: false, windows: false));
        Assert.Equal(AppMenuCommand.ShowShortcuts, AppMenuKeys.Command(AppMenuKeys.Slash, true, false, false, false));
        Assert.Equal(AppMenuCommand.CloseWindow, AppMenuKeys.Command('W', true, false, false, false));
        Assert.Equal(AppMenuCommand.Quit, AppMenuKeys.Command('Q', true, false, false, false));
        Assert.Null(AppMenuKeys.Command('Q', true, false, alt: true, false));
        Assert.Null(AppMenuKeys.Command('Q', false, false, false, false));
        // All lists the keys in this order, with their shortcut text.
        Assert.Equal(["Ctrl+,", "Ctrl+/", "Esc", "Ctrl+Q", "Ctrl+W"], AppMenuKeys.All.Select(key => key.Shortcut));

        // AppMenuKeyHandler matches through the thread's keyboard layout: on a German one '/' is Shift+7.
        var german = new GermanLayout();
        // With a layout passed in, the key that types '/' counts: on GermanLayout that is '7' with
        // Shift, while the Slash key, which types '#' there, no longer maps.
        Assert.Equal(AppMenuCommand.ShowShortcuts, AppMenuKeys.Command('7', true, shift: true, false, false, german));
        Assert.Null(AppMenuKeys.Command(AppMenuKeys.Slash, true, false, false, false, german));
        Assert.Equal(AppMenuCommand.OpenSettings, AppMenuKeys.Command(AppMenuKeys.Comma, true, false, false, false, german));
        // Esc maps with no modifiers under the German layout too.
        Assert.Equal(AppMenuCommand.Escape, AppMenuKeys.Command(AppMenuKeys.Escape, false, false, false, false, german));
    }

    /// <summary>The characters a German layout types on the keys above (ThreadKeyboardLayout on Windows).</summary>
    private sealed class GermanLayout : IKeyboardLayoutCharacters
    {
        /// <summary>
        /// Answers only these three key and shift pairs, and null for any other.
        /// </summary>
        public char? Character(ushort virtualKey, bool shift) => (virtualKey, shift) switch
        {
            ('7', true) => '/', (AppMenuKeys.Slash, false) => '#', (AppMenuKeys.Comma, false) => ',', _ => null,
        };
        public bool Types(char character) => character is '/' or '#' or ',';
    }

    /// <summary>A codec over any bytes: a 640×480 picture whose square is the bytes themselves.</summary>
    private sealed class SquareCodec : IAvatarImageCodec
    {
        /// <summary>
        /// Every input is reported as 640×480.
        /// </summary>
        public (int Width, int Height)? PixelSize(byte[] data) => (640, 480);
        public byte[]? SquareJpeg(byte[] data, AvatarPicker.Crop crop, int side, double quality) =>
            crop == new AvatarPicker.Crop(80, 0, 480) ? data : null;
    }
}
