/*
 * Turns one snapshot of app state into the ordered list of items for the menu-bar menu, using the
 * callbacks in MenuBarActions for the clickable items and the Localization table for the text.
 * Build picks the opening items from the session state and passes the signed-in case to
 * AddSignedInItems. AddSignedInItems calls RoomItem, DevicePicker, ConnectionSummary, CallSummary
 * and ShortcutSummary. The class holds only constants and static methods, so each call builds a
 * new list from the snapshot it is given. The Disabled and Command helpers differ only in whether
 * the item is enabled and carries an action.
 */
namespace Taltenor.Core.App;
using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.APIClient;
using static Taltenor.Core.APIClient.AuthSession;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.Shortcuts;

/// The menu Taltenor puts in the menu bar.
public static class MenuBarMenu
{
    /// The shortcuts shown beside the Settings and Quit items.
    public const string SettingsShortcut = "Ctrl+,";
    public const string QuitShortcut = "Ctrl+Q";

    /// <summary>
    /// Items come back in display order. Each session state adds its own opening items, and then
    /// the same footer follows: version, update check and quit.
    /// </summary>
    public static ValueList<TaltenorMenuItem> Build(MenuBarSnapshot s, MenuBarActions a, Localization l)
    {
        var menu = new List<TaltenorMenuItem>();
        // There is no default branch, so a session state outside these three adds nothing before
        // the footer.
        switch (s.Session)
        {
            case SessionState.RestoringState:
                menu.Add(Disabled(l["macApp.menu.restoring"]));
                break;
            case SessionState.SignedOutState:
                menu.Add(Disabled(l["macApp.menu.signedOut"]));
                menu.Add(new TaltenorMenuItem.Separator());
                menu.Add(Command(l["macApp.menu.signIn"], a.OpenMainWindow));
                break;
            case SessionState.SignedInState signedIn:
                AddSignedInItems(menu, s, a, l, signedIn.User);
                break;
        }
        menu.Add(new TaltenorMenuItem.Separator());
        // The version and build numbers are inserted as they are, and this line is not localized.
        menu.Add(Disabled($"Taltenor {s.Version} ({s.Build})"));
        // One flag sets both the title and whether the item is enabled, so when updates are
        // unavailable the item shows the "unavailable" text and cannot be clicked.
        menu.Add(TaltenorMenuItem.Command(
            UpdaterTitle(s, l), null, s.UpdaterAvailable, a.CheckForUpdates));
        // The `with` expression copies the finished command and attaches the shortcut text, so the
        // Command helper needs no shortcut parameter.
        var quit = Command(l["macApp.menu.quit"], a.Quit) with { Shortcut = QuitShortcut };
        menu.Add(quit);
        return new ValueList<TaltenorMenuItem>(menu);
    }

    /// What the check item says.
    private static string UpdaterTitle(MenuBarSnapshot s, Localization l)
    {
        return l[s.UpdaterAvailable ? "macApp.menu.checkForUpdates" : "macApp.menu.updatesUnavailable"];
    }

    /// <summary>
    /// Adds the signed-in sections in order: header, call block, rooms, workspace tools, device
    /// pickers, view and preference toggles, then app commands, the account email and sign-out.
    /// </summary>
    private static void AddSignedInItems(
        List<TaltenorMenuItem> menu, MenuBarSnapshot s, MenuBarActions a, Localization l, User user)
    {
        if (s.SelectedWorkspace is { } w) menu.Add(Disabled(w.Name));
        menu.Add(Disabled(ConnectionSummary(s.Presence, l)));

        // The call block appears only when CallSummary returns text, which means there is a call
        // in a state it recognises.
        if (CallSummary(s, l) is { } summary)
        {
            menu.Add(new TaltenorMenuItem.Separator());
            menu.Add(Disabled(summary));
            // While knocking, the same item stops the wait; the shortcut is only shown for leaving a call.
            var leave = l[s.IsKnocking ? "macApp.menu.stopWaiting" : "windowsApp.tray.leaveMeeting"];
            // The leave hotkey is added in parentheses after two spaces, and only when leaving a
            // call, since it is not shown for stopping a wait.
            if (!s.IsKnocking) leave += "  (" + GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.LeaveCall) + ")";
            menu.Add(Command(leave, a.LeaveCall));
            menu.Add(Disabled(ShortcutSummary(l)));
            menu.Add(Command(l["macApp.menu.hideAnnotations"], a.HideAnnotations));
        }

        menu.Add(new TaltenorMenuItem.Separator());

        // Listed only once they begin.
        var rooms = s.Rooms.Where(room => !room.IsBeforeItsStart(s.Now)).ToList();
        // When no room has started, a room-load error takes the place of the "no rooms" text.
        if (rooms.Count == 0)
        {
            menu.Add(Disabled(s.RoomsLoadError ?? l["macApp.menu.noRooms"]));
        }
        else
        {
            foreach (var room in rooms) menu.Add(RoomItem(room, s, a, l));
        }

        // This separator is added only when a switcher or the quick-room item will follow it.
        if (s.SelectedWorkspace is not null || s.Workspaces.Count > 1) menu.Add(new TaltenorMenuItem.Separator());
        // A single workspace gets no switcher, so the submenu needs at least two.
        if (s.Workspaces.Count > 1)
        {
            // The checkmark goes to the entry whose Id equals the selected workspace's Id. When
            // nothing is selected that Id is null.
            var items = s.Workspaces.Select(w => (TaltenorMenuItem)new TaltenorMenuItem.Toggle(
                 w.Name, w.Id == s.SelectedWorkspace?.Id, true, null, () => a.SelectWorkspace(w))).ToList();
            menu.Add(new TaltenorMenuItem.Submenu(l["macApp.menu.workspaceSwitcher"], new ValueList<TaltenorMenuItem>(items)));
        }
        if (s.SelectedWorkspace is not null)
        {
            // Starting a quick room is disabled while in a call or while knocking.
            menu.Add(TaltenorMenuItem.Command(
                l["macApp.menu.startQuickRoom"],
                null, !s.IsInCall && !s.IsKnocking, a.StartQuickRoom));
        }

        menu.Add(new TaltenorMenuItem.Separator());
        // One picker each: microphone, speaker, camera.
        menu.Add(DevicePicker(l["room.deviceNotice.microphone"], DeviceKind.Microphone,
             s.Microphones, s.SelectedMicrophone, a, l));
        menu.Add(DevicePicker(l["room.deviceNotice.speaker"], DeviceKind.Speaker,
             s.Speakers, s.SelectedSpeaker, a, l));
        menu.Add(DevicePicker(l["room.deviceNotice.camera"], DeviceKind.Camera,
             s.Cameras, s.SelectedCamera, a, l));
        if (s.DeviceNotice is { } notice) menu.Add(Disabled(notice));

        menu.Add(new TaltenorMenuItem.Separator());
        // The same action toggles the lock, and only the text changes with the current state.
        menu.Add(Command(
            l[s.IsFloatingLocked ? "macApp.menu.unlockView" : "macApp.menu.lockView"], a.ToggleFloatingLock));
        // Disabled until the preferences have loaded.
        menu.Add(new TaltenorMenuItem.Toggle(l["macApp.menu.slackStatus"],
             s.SlackStatusEnabled, s.PreferencesLoaded, null, a.ToggleSlackStatus));
        // A preference-load error is shown as a disabled line under the Slack toggle.
        if (s.PreferencesError is { } failure) menu.Add(Disabled(failure));

        menu.Add(new TaltenorMenuItem.Toggle(l["macApp.menu.openAtLogin"],
             s.LoginItemEnabled, true, null, a.ToggleLoginItem));
        // The toggle stays enabled, and a disabled note under it explains that starting at login
        // was turned off in Windows.
        if (s.LoginItemDenied) menu.Add(Disabled(WindowsWords.MenuLoginItemDenied.Text(l)));

        menu.Add(new TaltenorMenuItem.Separator());
        menu.Add(Command(l["macApp.menu.refreshRooms"], a.Refresh));
        menu.Add(Command(l["macApp.menu.openApp"], a.OpenMainWindow));
        var settings = Command(l["macApp.menu.settings"], a.OpenSettings) with { Shortcut = SettingsShortcut };
        menu.Add(settings);
        menu.Add(Command(WindowsWords.MenuRevealLogs.Text(l), a.RevealLogs));
        // The email appears as a disabled line just above sign-out.
        menu.Add(Disabled(user.Email));
        menu.Add(Command(l["workspace.menu.signOut"], a.SignOut));
    }

    /// The number beside the room is the people in it; the accessible label
    /// carries the count too.
    private static TaltenorMenuItem RoomItem(Room room, MenuBarSnapshot s, MenuBarActions a, Localization l)
    {
        // A room counts as locked when the snapshot lists its Id or its own Locked flag is true. A
        // null flag counts as unlocked.
        var locked = s.LockedRooms.Contains(room.Id) || room.Locked == true;
        // A room with no occupant entry is treated as empty and shows no count.
        var count = s.Occupants.TryGetValue(room.Id, out var n) ? n : 0;
        var title = room.Name;
        if (room.IsPinned) title = "📌 " + title;
        // For example, a pinned, locked room named "Design" with 3 people gets the title "📌 Design
        // ·  3  🔒".
        if (count > 0) title += $"  ·  {count}";
        if (locked) title += "  🔒";
        // The accessible label uses the plain name and count without the glyphs. Locking wraps the
        // whole label in the locked format.
        var label = l.FormatCount("macApp.menu.roomAria", count, room.Name);
        if (locked) label = l.Format("macApp.menu.roomLocked", label);
        // The toggle is checked for the room of the current call. Every room item is disabled
        // while in a call.
        return new TaltenorMenuItem.Toggle(title, s.CallRoomId == room.Id,
             !s.IsInCall, null, () => a.JoinRoom(room.Id))
        { AccessibilityLabel = label };
    }

    /// One submenu per device kind, with the system default first.
    private static TaltenorMenuItem DevicePicker(
        string title, DeviceKind kind, IReadOnlyList<DeviceOption> options, string? selected,
        MenuBarActions a, Localization l)
    {
        // The system-default entry is checked when nothing is selected, and choosing it passes
        // null as the device Id.
        var items = new List<TaltenorMenuItem>
        {
            new TaltenorMenuItem.Toggle(
                l["settings.deviceSelect.systemDefault"], selected == null,
                true, null, () => a.SelectDevice(kind, null)),
        };
        // The separator under the default entry is added only when there are devices to list.
        if (options.Count > 0) items.Add(new TaltenorMenuItem.Separator());
        foreach (var option in options)
            items.Add(new TaltenorMenuItem.Toggle(
                option.Name, option.Id == selected, true, null, () => a.SelectDevice(kind, option.Id)));
        // A remembered device that is not in the list is reported as gone.
        if (selected is { } current && options.All(o => o.Id != current))
        {
            // This runs whenever the selected Id matches no option, including when the list is
            // empty. The remembered choice itself gets no entry.
            items.Add(new TaltenorMenuItem.Separator());
            items.Add(Disabled(l["macApp.menu.deviceGone"]));
        }
        return new TaltenorMenuItem.Submenu(title, new ValueList<TaltenorMenuItem>(items));
    }

    /// The one-line presence connection status.
    public static string ConnectionSummary(PresenceSocket.Status status, Localization l)
    {
        // The retry delay is rounded to whole seconds away from zero and written in invariant
        // digits, so 2.5 becomes "3" and 1.4 becomes "1". A refusal shows its reason text as it
        // is, and any status not listed falls back to the idle text.
        return status switch
        {
            PresenceSocket.Status.Idle => l["macApp.menu.presenceIdle"],
            PresenceSocket.Status.Connecting => l["macApp.menu.presenceConnecting"],
            PresenceSocket.Status.Connected => l["macApp.menu.presenceConnected"],
            PresenceSocket.Status.WaitingToReconnect w
                => l.Format("macApp.menu.presenceRetrying", ((long)Math.Round(w.AfterSeconds, MidpointRounding.AwayFromZero)).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            PresenceSocket.Status.Refused r => r.Reason,
            _ => l["macApp.menu.presenceIdle"],
        };
    }

    /// The call's state in one line, or null when there is no call.
    public static string? CallSummary(MenuBarSnapshot s, Localization l)
    {
        // The name is looked up in all rooms, including ones not yet started, and is null when the
        // call's room is not listed.
        var titled = s.Rooms.FirstOrDefault(r => r.Id == s.CallRoomId)?.Name;
        // The participant count leaves out the user and is never below zero: 4 participants give
        // 3, and 0 gives 0. Any knock answer not listed shows the denied text. A state not listed
        // returns null, just like Idle, so the call block is hidden.
        return s.Call switch
        {
            CallSession.State.Idle => null,
            CallSession.State.Connecting => l.Format("macApp.menu.joining", titled ?? l["macApp.menu.theRoom"]),
            CallSession.State.Connected => titled is null
                 ? l.FormatCount("windowsApp.tray.inMeetingWith", Math.Max(0, s.CallParticipants - 1))
                 : l.FormatCount("macApp.menu.inCallWith", Math.Max(0, s.CallParticipants - 1), titled),
            CallSession.State.Knocking k => k.Answer switch
            {
                CallSession.KnockAnswer.Asking => l["macApp.menu.knocking"],
                CallSession.KnockAnswer.Unanswered => l["macApp.menu.knockUnanswerable"],
                CallSession.KnockAnswer.Admitted => l["room.waiting.admitted"],
                _ => l["room.waiting.denied"],
            },
            CallSession.State.Reconnecting => l["windowsApp.tray.reconnectingMeeting"],
            CallSession.State.Failed f => f.Reason.Message(l),
            _ => null,
        };
    }

    /// The global shortcuts for the microphone, the camera and the floating dock.
    public static string ShortcutSummary(Localization l)
    {
        // Joins three label-and-hotkey pairs with " · ", in the order microphone, camera, dock.
        return $"{WindowsWords.MenuShortcutMic.Text(l)} {GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleMicrophone)} · {WindowsWords.MenuShortcutCamera.Text(l)} {GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleCamera)} · {WindowsWords.MenuShortcutDock.Text(l)} {GlobalHotKeys.DescribedShortcut(GlobalHotKeys.Action.ToggleFloatingDock)}";
    }

    /// <summary>
    /// Disabled items have no action and cannot be clicked.
    /// </summary>
    private static TaltenorMenuItem Disabled(string title) => TaltenorMenuItem.Command(title, null, false, null);
    private static TaltenorMenuItem Command(string title, System.Action action) => TaltenorMenuItem.Command(title, null, true, action);
}
