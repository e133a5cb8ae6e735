/*
 * Builds the cheat-sheet panel: a heading, a note, then one row per Entry. Each row is laid out by
 * ShortcutRowPanel with an optional global badge and an optional greyed reason beneath it. Entries
 * supplies the fixed list: it marks seven hotkeys global and gives push-to-talk a reason when it
 * is disabled. Each row is one named element for assistive technology.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Windows;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Shortcuts;

namespace Taltenor.App.Shortcuts;

internal sealed class ShortcutCheatSheet : StackPanel
{
    /// <summary>
    /// A non-null UnavailableReason greys the action and adds the reason both beneath it and in the
    /// row's automation name.
    /// </summary>
    public sealed record Entry(string Action, string Keys, bool IsGlobal, string? UnavailableReason = null);

    public ShortcutCheatSheet(IReadOnlyList<Entry> entries, Localization l)
    {
        Padding = new Thickness(24);
        Width = 420;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        var title = Text(l["macApp.shortcuts.title"], 17, 22, 600, Colors.Text.Primary);
        // Whatever top margin Text leaves on the block, top and bottom still add up to 4, shifted
        // up by 1 px. For example, a top of 3 becomes 2 with a bottom of 2.
        title.Margin = new Thickness(0, title.Margin.Top - 1, 0, 4 - title.Margin.Top + 1);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        Children.Add(title);

        var note = Text(WindowsWords.ShortcutsGlobalNote.Text(l), 11, 15, 400, Colors.Text.Muted);
        // As with the title, the note's top and bottom margins always total 14.
        note.Margin = new Thickness(0, note.Margin.Top, 0, 14 - note.Margin.Top);
        Children.Add(note);

        foreach (var entry in entries)
        {
            Children.Add(Row(entry, l));
        }
    }

    /// <summary>
    /// Global key texts come from GlobalHotKeys.DescribedShortcut, while the three in-app shortcuts
    /// are fixed strings. A new array is returned on each call.
    /// </summary>
    public static Entry[] Entries(bool pushToTalkEnabled, Localization l) => new[]
    {
        new Entry(WindowsWords.ShortcutToggleMicrophone.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleMicrophone), true),
        new Entry(WindowsWords.ShortcutToggleCamera.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleCamera), true),
        new Entry(WindowsWords.ShortcutDeafen.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleDeafen), true),
        new Entry(WindowsWords.ShortcutShareScreen.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleScreenShare), true),
        new Entry(WindowsWords.ShortcutToggleDock.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleFloatingDock), true),
        new Entry(WindowsWords.ShortcutLeave.Text(l), GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.LeaveCall), true),
        new Entry(
            WindowsWords.ShortcutPushToTalk.Text(l),
            GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.PushToTalk),
            true,
            pushToTalkEnabled ? null : WindowsWords.ShortcutPushToTalkOff.Text(l)),
        new Entry(WindowsWords.ShortcutThisList.Text(l), "Ctrl+/", false),
        new Entry(WindowsWords.ShortcutCloseTopmost.Text(l), "Esc", false),
        new Entry(WindowsWords.ShortcutSettings.Text(l), "Ctrl+,", false),
    };

    private static FrameworkElement Row(Entry entry, Localization l)
    {
        // Unavailable actions use the muted colour. Wrapping is turned on so a long action breaks
        // across lines inside the width ShortcutRowPanel leaves it.
        var action = Text(entry.Action, 12, 16, 400, entry.UnavailableReason != null ? Colors.Text.Muted : Colors.Text.Secondary);
        action.TextWrapping = TextWrapping.Wrap;

        Border? badge = null;
        if (entry.IsGlobal)
        {
            var inner = Text(l["macApp.shortcuts.globalBadge"], 9, 12, 500, Colors.Text.Muted);
            badge = new Border
            {
                Padding = new Thickness(5, 1, 5, 1),
                Background = WebPaint.Brush(Colors.Hover),
                Child = inner,
            };
            // Recomputing the radius on each size change keeps the badge a pill at whatever height
            // its text ends up.
            badge.SizeChanged += (sender, args) => ((Border)sender).CornerRadius = new CornerRadius(args.NewSize.Height / 2);
        }

        var keys = Text(entry.Keys, 12, 16, 400, Colors.Text.Primary);
        keys.TextAlignment = TextAlignment.Right;

        var line = new ShortcutRowPanel(action, badge, keys);
        var frame = new Grid
        {
            Padding = new Thickness(0, 5, 0, entry.UnavailableReason == null ? 5 : 17),
        };
        frame.Children.Add(line);

        // The unavailable note hangs below the action line without growing it.
        if (entry.UnavailableReason is { } reason)
        {
            var note = Text(reason, 10, 14, 400, Colors.Text.Muted);
            // The note's top margin is folded into its Canvas offset and then cleared, so it is
            // not applied twice.
            Canvas.SetTop(note, 21 + note.Margin.Top);
            note.Margin = new Thickness(0);
            var overlay = new Canvas
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            overlay.Children.Add(note);
            frame.Children.Add(overlay);
        }

        // Screen readers get the whole row as one sentence; the inner blocks are hidden from them.
        var sentence = $"{entry.Action}, {entry.Keys}{(entry.IsGlobal ? ", " + WindowsWords.ShortcutWorksFromAnyApp.Text(l) : "")}{(entry.UnavailableReason is { } unavailable ? ", " + unavailable : "")}";
        // The row is not a tab stop: it exists for its automation name, not for keyboard focus.
        var row = new ContentControl { Content = frame, IsTabStop = false, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(row, sentence);

        foreach (var block in new TextBlock[] { action, keys })
        {
            AutomationProperties.SetAccessibilityView(block, AccessibilityView.Raw);
        }

        return row;
    }

    private static TextBlock Text(string text, double size, double lineHeight, int weight, TaltenorColor colour)
    {
        var block = new TextBlock
        {
            Text = text,
            Foreground = WebPaint.Brush(colour),
            TextWrapping = TextWrapping.NoWrap,
        };
        // Size, weight and line height are applied by WindowTitleBar.CssLine, and callers read
        // back the Margin.Top it leaves.
        WindowTitleBar.CssLine(block, size, weight, lineHeight, 0);
        return block;
    }
}
