/*
 * Registers a window class whose procedure is WindowProc and creates a hidden window that only
 * receives the tray icon's callback message and owns its popup menu. Shell_NotifyIcon then adds
 * the icon with its callback aimed at that window. A left or right button release on the icon
 * builds a native popup menu from a fresh snapshot. Build numbers each runnable entry by its
 * position in a shared list of actions, and TrackPopupMenuEx hands back the chosen number so the
 * action runs after the menu is gone. SetInMeeting rewrites the tip, and Dispose removes the icon
 * and then the window.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using static Taltenor.App.Windows.FloatingPanelNative;

namespace Taltenor.App;

/// The tray icon. Its menu is <see cref="MenuBarMenu"/>, built afresh from a <see cref="MenuBarSnapshot"/> each time
/// it opens, and each entry runs its <see cref="MenuBarActions"/> entry.
internal sealed class MenuBarController : IDisposable
{
    /// <summary>
    /// The shell posts this message to _window for mouse events on the icon; it sits in the range
    /// Win32 leaves to applications.
    /// </summary>
    private const uint CallbackMessage = 0x8001;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmRButtonUp = 0x0205;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 1, NifIcon = 2, NifTip = 4;
    private const uint MfString = 0, MfGrayed = 1, MfChecked = 8, MfPopup = 0x10, MfSeparator = 0x800;
    private const uint TpmRightButton = 2, TpmReturnCommand = 0x100;
    private const int IdiApplication = 32512;

    private readonly Localization _l;
    private readonly Func<MenuBarSnapshot> _snapshot;
    private readonly MenuBarActions _actions;
    /// <summary>
    /// This field keeps the delegate alive. The window class holds only a raw function pointer, so
    /// if the delegate were collected, messages would call into freed code.
    /// </summary>
    private readonly WndProc _windowProc;
    private readonly nint _window;
    /// <summary>
    /// The same struct, with its Window and Id, has to go back to the shell for every later modify
    /// and delete.
    /// </summary>
    private NotifyIconData _icon;

    public MenuBarController(Localization l, Func<MenuBarSnapshot> snapshot, MenuBarActions actions)
    {
        _l = l;
        _snapshot = snapshot;
        _actions = actions;
        _windowProc = WindowProc;
        var instance = GetModuleHandleW(null);
        var windowClass = new WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
            hInstance = instance,
            lpszClassName = "TaltenorTray",
        };
        RegisterClassExW(ref windowClass);
        // The window has zero size and no style and is never shown.
        _window = CreateWindowExW(0, "TaltenorTray", "Taltenor", 0, 0, 0, 0, 0, 0, 0, instance, 0);
        // Asks the executable for one small icon at index 0. If it has none, small stays 0 and the
        // stock application icon is used below.
        ExtractIconEx(Environment.ProcessPath ?? "", 0, out _, out var small, 1);
        _icon = new NotifyIconData
        {
            Size = (uint)Marshal.SizeOf<NotifyIconData>(),
            Window = _window,
            Id = 1,
            Flags = NifMessage | NifIcon | NifTip,
            CallbackMessage = CallbackMessage,
            Icon = small != 0 ? small : LoadIcon(0, IdiApplication),
            Tip = "Taltenor",
        };
        Shell_NotifyIcon(NimAdd, ref _icon);
    }

    /// While a meeting is on, the tip reads the menu's status line, which names it.
    public void SetInMeeting(bool inMeeting)
    {
        // CallSummary may also return null, in which case the tip stays plain.
        var status = inMeeting ? MenuBarMenu.CallSummary(_snapshot(), _l) : null;
        // Tip is marshalled into a fixed 128-character buffer, so a longer status is cut short.
        _icon.Tip = status is null ? "Taltenor" : "Taltenor · " + status;
        Shell_NotifyIcon(NimModify, ref _icon);
    }

    public void Dispose()
    {
        // The icon refers to _window, so it is removed before the window is destroyed.
        Shell_NotifyIcon(NimDelete, ref _icon);
        DestroyWindow(_window);
    }

    private nint WindowProc(nint window, uint message, nint wParam, nint lParam)
    {
        // For the callback message, lParam carries the mouse message, and either button's release
        // opens the same menu.
        if (message == CallbackMessage && (uint)lParam is WmLButtonUp or WmRButtonUp)
        {
            ShowMenu();
            return 0;
        }
        return DefWindowProcW(window, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        var commands = new List<Action>();
        var menu = Build(MenuBarMenu.Build(_snapshot(), _actions, _l), commands);
        GetCursorPos(out var at);
        // A popup tracked by a window that is not in the foreground does not close when the user
        // clicks elsewhere.
        SetForegroundWindow(_window);
        // With TpmReturnCommand, the chosen id is returned rather than posted as WM_COMMAND; 0
        // means the menu was dismissed.
        var chosen = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCommand, at.X, at.Y, _window, 0);
        DestroyMenu(menu);
        // With three actions the ids run 1 to 3, so a return of 2 runs commands[1].
        if (chosen > 0 && chosen <= commands.Count)
        {
            commands[chosen - 1]();
        }
    }

    /// <summary>
    /// Build recurses for submenus and shares one commands list, so ids stay unique across the
    /// whole tree.
    /// </summary>
    private static nint Build(IEnumerable<TaltenorMenuItem> items, List<Action> commands)
    {
        var menu = CreatePopupMenu();
        foreach (var item in items)
        {
            if (item.IsSeparator)
            {
                AppendMenu(menu, MfSeparator, 0, null);
                continue;
            }
            if (item.SubmenuItems is { } submenu)
            {
                // With MfPopup, the id argument carries the submenu's handle rather than a command
                // id.
                AppendMenu(menu, MfString | MfPopup, Build(submenu, commands), item.Title);
                continue;
            }
            if (item.Title is not { } title)
            {
                continue;
            }
            // Title "Mute", badge "2" and shortcut "Ctrl+M" give "Mute  ·  2\tCtrl+M"; Win32 menus
            // right-align the text after the tab.
            var text = item.Badge is { } badge ? title + "  ·  " + badge.Text : title;
            if (item.Shortcut is { } shortcut)
            {
                text += "\t" + shortcut;
            }
            // An entry is grayed when it is disabled or has no action, and it is checked only when
            // IsOn is exactly true.
            var flags = MfString | (item.IsEnabled && item.Action != null ? 0 : MfGrayed) | (item.IsOn == true ? MfChecked : 0);
            // Entries without an action keep id 0, which the chosen > 0 test in ShowMenu never
            // runs.
            nint id = 0;
            if (item.Action is { } action)
            {
                commands.Add(action);
                id = commands.Count;
            }
            AppendMenu(menu, flags, id, text);
        }
        return menu;
    }

    /// <summary>
    /// Size is filled from Marshal.SizeOf, which tells the shell how many of these fields are
    /// present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, ref NotifyIconData data);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out nint large, out nint small, uint icons);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadIcon(nint instance, nint name);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

}
