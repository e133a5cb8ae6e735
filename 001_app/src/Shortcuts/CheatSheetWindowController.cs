/*
 * Owns a reusable cheat-sheet window: a 32 px custom title bar above a grid whose single child is
 * rebuilt from ShortcutCheatSheet. The rebuild happens on each show and on each language change,
 * so the push-to-talk state and the texts are read fresh. Closing only hides the window, so the
 * same instance lives on and Toggle can show it again.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.Preferences;
using Taltenor.App.DesignSystem;
using Taltenor.App.Settings;
using Taltenor.App.Windows;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Shortcuts;

internal sealed class CheatSheetWindowController
{
    public const double ContentWidth = 420;
    public const double ContentHeight = 432;

    private readonly Window _window;
    private readonly Grid _content;
    private readonly Localization _l;
    private readonly Func<bool> _pushToTalkEnabled;

    public CheatSheetWindowController(Localization l, Func<bool> pushToTalkEnabled)
    {
        _l = l;
        _pushToTalkEnabled = pushToTalkEnabled;
        _content = new Grid();

        // A 32 px title bar row above the sheet.
        var root = new Grid
        {
            Background = WebPaint.Brush(Colors.Bg),
        };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_content, 1);
        root.Children.Add(_content);

        _window = new Window { Content = root };
        AppIcon.Apply(_window);

        // The handler gets a callback that hides the window, the same action as closing.
        AppMenuKeyHandler.Attach(root, () => _window.AppWindow.Hide());

        TitleBar = WindowFrame.Apply(_window, l["macApp.shortcuts.windowTitle"], CaptionButtons.CloseOnly, true);
        // Added after the content with no row set, the title bar lands in row 0, the 32 px row.
        root.Children.Add(TitleBar);

        // Sizes the window to 420 by 464, which is the sheet plus the title bar row.
        WindowPlacement.SizeAndCentre(_window, ContentWidth, 32 + ContentHeight);
        _window.AppWindow.Closing += (_, args) =>
        {
            // Cancelling keeps the window object alive, and it is hidden instead.
            args.Cancel = true;
            _window.AppWindow.Hide();
        };
        Rebuild();
        LocalizationEnvironment.Follow(l, () =>
        {
            var title = _l["macApp.shortcuts.windowTitle"];
            _window.Title = title;
            // The text is only set when the title bar has a title block.
            TitleBar.Title?.Text = title;
            Rebuild();
        });
    }

    public Window Window => _window;
    public WindowTitleBar TitleBar { get; }
    public bool IsVisible => _window.AppWindow.IsVisible;

    public void Toggle()
    {
        if (IsVisible) Close();
        else
        {
            // Rebuilt before showing so that any change in push-to-talk since the last build is
            // reflected.
            Rebuild();
            WindowPlacement.BringForward(_window);
        }
    }

    public void Close() => _window.AppWindow.Hide();

    private void Rebuild()
    {
        _content.Children.Clear();
        _content.Children.Add(new ShortcutCheatSheet(ShortcutCheatSheet.Entries(_pushToTalkEnabled(), _l), _l));
    }
}
