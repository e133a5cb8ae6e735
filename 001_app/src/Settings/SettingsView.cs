using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.App.Windows;
using Taltenor.Core.App;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;
using WebColor = Taltenor.Core.DesignSystem.Web;
using Taltenor.Core.APIClient;

namespace Taltenor.App.Settings;

/// <summary>Settings — the macOS pane pair</summary>
internal sealed class SettingsView : Grid
{
    // The 768 px content column every pane of the graph shares.
    const double MaxWidth_ = 768;

    readonly SettingsModels _models;
    readonly SettingsRoute _route;
    readonly Localization _l;
    readonly TextBlock _title;
    readonly ContentControl _tabsHost = new() { HorizontalContentAlignment = HorizontalAlignment.Left, IsTabStop = false };
    readonly StackPanel _pane = new() { Spacing = 24 };
    WebSegmentedControl<SettingsTab>? _tabs;
    /// <summary>
    /// The tab words the strip was last built from.
    /// </summary>
    string? _tabsKey;
    TextBlock? _errorLine;

    public SettingsView(SettingsModels models, SettingsRoute route)
    {
        _models = models;
        _route = route;
        _l = models.Localization;
        Background = WebPaint.Brush(Colors.Bg);

        _title = WebSurfaces.Text("", MacFace.Display, 24, WebColor.Ink, 600);
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);

        // The macOS window's pad(32), capped at the 768 the graph numbers its panes at.
        StackPanel content = new()
        {
            Spacing = 24,
            MaxWidth = MaxWidth_,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(_title);
        content.Children.Add(_tabsHost);
        content.Children.Add(_pane);
        Grid page = new() { Padding = new Thickness(24, 32, 24, 32) };
        page.Children.Add(content);

        Children.Add(new ScrollViewer
        {
            Content = page,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });

        // Any route change, such as a tab click or Show naming a tab, redraws through the
        // dispatcher.
        route.PropertyChanged += delegate { DispatcherQueue.TryEnqueue(Redraw); };
        // The tab set depends on the account, so an account change redraws it.
        models.Session.PropertyChanged += delegate (object? _, PropertyChangedEventArgs args)
        {
            // Only State changes can alter whether a user is present, and so the tab set.
            if (args.PropertyName != nameof(AuthSession.State))
                return;
            DispatcherQueue.TryEnqueue(delegate
            {
                // Integrations leaves the tab set with the account that was its precondition — the
                // selection falls back to Profile rather than holding a tab with no tile.
                IReadOnlyList<SettingsTab> available = Tabs;
                // The count guard keeps an empty tab set from indexing.
                if (!available.Contains(_route.Tab) && available.Count > 0)
                    _route.Tab = available[0];
                Redraw();
            });
        };
        // A save that failed surfaces as an inline alert on the pane it belongs to.
        models.Preferences.PropertyChanged += delegate (object? _, PropertyChangedEventArgs args)
        {
            // Only a change of LastError shows the alert. Other preference changes redraw through
            // their own cards.
            if (args.PropertyName == nameof(PreferencesStore.LastError))
                DispatcherQueue.TryEnqueue(ShowPreferencesError);
        };
        Redraw();
        LocalizationEnvironment.Follow(this, _l, Redraw);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new ViewAutomationPeer(this);

    /// <summary>The tabs the current account offers; Integrations only when signed in.</summary>
    IReadOnlyList<SettingsTab> Tabs => SettingsTabs.Available(_models.Session.User is not null);

    /// <summary>Re-sync the lot to the model — the route and locale both.</summary>
    void Redraw()
    {
        _title.Text = _l["settings.title"];

        // The strip rebuilds only when its words do — drawing it on every pane switch would land a
        // fresh tab bar after every click and pull keystroke focus off the deep-linked one.
        List<(SettingsTab Tab, string Title)> items = [.. Tabs.Select(tab => (tab, _l[SettingsTabs.TitleKey(tab)]))];
        // One line per tab and title, then the aria label. Renaming any tab, adding or removing
        // one, or relabelling the strip changes the key and rebuilds the strip.
        string key = string.Join("\n", items.Select(item => $"{item.Tab}:{item.Title}")) + "\n" + _l["settings.tabsAria"];
        if (_tabs is null || key != _tabsKey)
        {
            _tabsKey = key;
            // Carried over the whole view, so keyboard focus on an old tab lands on the same tab
            // in the new strip.
            FocusCarry.Rebuild(this, delegate
            {
                WebSegmentedControl<SettingsTab> tabs = new(items, _route.Tab, _l["settings.tabsAria"]);
                tabs.SelectionChanged += delegate (SettingsTab tab) { _route.Tab = tab; };
                _tabsHost.Content = tabs;
                _tabs = tabs;
            });
        }
        else
        {
            // The tab bar outlives a redraw (only the words rebuild it), so its selection must
            // follow the route here too.
            _tabs!.Selection = _route.Tab;
        }

        // The pane rebuilds on every redraw, so each card is created fresh each time.
        FocusCarry.Rebuild(_pane, DrawPane);
    }

    void ShowPreferencesError()
    {
        // The alert sits on the Notifications pane that owns it, replaced on the next attempt.
        if (_errorLine is not null)
        {
            // The previous alert is removed first, so switching away from Notifications leaves no
            // stale line behind.
            _pane.Children.Remove(_errorLine);
            _errorLine = null;
        }
        if (_route.Tab != SettingsTab.Notifications)
            return;
        if (NotificationCards.ErrorLine(_models) is not TextBlock line)
            return;
        _pane.Children.Add(line);
        _errorLine = line;
    }

    void DrawPane()
    {
        _pane.Children.Clear();
        // Clearing the pane already removed any alert, so only the reference is reset.
        _errorLine = null;

        switch (_route.Tab)
        {
            case SettingsTab.Personal:
                // Checked on every draw. The card sits above the profile.
                if (_models.IsX64BuildOnArm())
                    _pane.Children.Add(ArmBuildCard.Make(_l, _models.OpenDownloads));
                _pane.Children.Add(new ProfileCard(_models));
                break;

            case SettingsTab.Devices:
                foreach (FrameworkElement card in DeviceCards.Build(_models))
                    _pane.Children.Add(card);
                break;

            case SettingsTab.Camera:
                foreach (FrameworkElement card in CameraCards.Build(_models))
                    _pane.Children.Add(card);
                break;

            case SettingsTab.Integrations:
                _pane.Children.Add(new IntegrationsPane(_models.Api, _l, _models.LoadsIntegrations,
                    _models.Activation));
                break;

            case SettingsTab.Notifications:
                foreach (FrameworkElement card in NotificationCards.Build(_models))
                    _pane.Children.Add(card);
                // Placed after the cards, so an alert appears at the bottom of the pane.
                ShowPreferencesError();
                break;
        }
    }

    /// <summary>The macOS toggle-plus-hint pairing inside a pane card.</summary>
    internal static Microsoft.UI.Xaml.Controls.StackPanel Switched(WebSwitch toggle, string hint)
    {
        return new StackPanel { Spacing = 6, Children = { toggle, WebSurfaces.Text(hint, MacFace.Ui, 12, WebColor.InkMuted, 400, true) } };
    }

    /// <summary>The Windows push-to-talk toggle's words. The macOS client has no push-to-talk
    /// shortcut, so the control, its gate, and the keyboard hook behind it are unique to this client.</summary>
    public static readonly WindowsWords PushToTalk = new("windowsApp.devices.pushToTalk", "Hold Alt+Space to talk");

    /// <summary>The hint under the push-to-talk toggle, on the same terms as the sensitivity hints.</summary>
    public static readonly WindowsWords PushToTalkHint = new("windowsApp.devices.pushToTalkHint", "Off by default: while a meeting is live this takes Alt+Space from every other app.");
}
