/*
 * Registers global hotkeys on a hidden message-only window and, for held actions such as push to
 * talk, installs a low level keyboard hook. HotKeyRegistrations decides what to register and calls
 * back into RegisterKey, UnregisterHotKey, InstallHook and RemoveHook, using the last lambda to
 * learn whether the hook is in. WM_HOTKEY messages for actions that are not held are posted to
 * OnAction. The hook feeds real key presses into PushToTalkKeys, whose outcome says whether a
 * press or release happened, whether to mask the Alt menu and whether to swallow the key. Every
 * handler runs on the DispatcherQueue captured by the constructor.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Taltenor.Core.App;
using Taltenor.Core.Shortcuts;

namespace Taltenor.App.Shortcuts;

internal sealed class HotKeys : IDisposable
{
    private const int WmHotKey = 0x0312;
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    // LLKHF.INJECTED is 0x10, LLKHF.LOWER_IL_INJECTED is 0x02.
    private const uint LlkhfInjected = 0x10;

    /// <summary>
    /// As a parent, HWND_MESSAGE (-3) makes CreateWindowEx build a message-only window, which
    /// receives WM_HOTKEY but is never shown.
    /// </summary>
    private static readonly nint HwndMessage = new(-3);

    // A key nothing registers, used to mask the Alt menu on releasing the
    // hotkey.
    private const ushort MaskKey = 0xFF;

    private readonly DispatcherQueue _ui;
    private readonly HotKeyRegistrations _keys;
    private readonly PushToTalkKeys _pushToTalk = new();
    /// <summary>
    /// Both delegates are kept in fields because native code holds pointers to them, from
    /// GetFunctionPointerForDelegate and SetWindowsHookEx, and the garbage collector must not
    /// reclaim them while the window or hook exists.
    /// </summary>
    private readonly WndProc _windowProc;
    private readonly HookProc _hookProc;
    private nint _window;
    private nint _hook;
    /// <summary>
    /// Set once an injected Space with Alt down has been logged, so the notice appears at most once
    /// per hook installation.
    /// </summary>
    private bool _toldInjected;

    public HotKeys()
    {
        _ui = DispatcherQueue.GetForCurrentThread();
        _windowProc = WindowProc;
        _hookProc = HookProcedure;
        _keys = new HotKeyRegistrations(RegisterKey, id => UnregisterHotKey(_window, (int)id), InstallHook, RemoveHook, () => _hook != 0);
    }

    public Action<GlobalHotKeys.Action>? OnAction { get; set; }

    /// <summary>Fires when a held hotkey goes down or up, which is the push to talk hot key being pressed and released.</summary>
    public Action<GlobalHotKeys.Action, bool>? OnHeldAction { get; set; }

    public bool IncludesOptIn
    {
        get => _keys.IncludesOptIn;
        set => _keys.IncludesOptIn = value;
    }

    public bool IsRegistered => _keys.IsRegistered;

    public IReadOnlyList<GlobalHotKeys.Action> Registered => _keys.Registered;

    public void Register()
    {
        // The window must exist first, because RegisterKey passes _window to RegisterHotKey as the
        // owner of each hotkey.
        EnsureWindow();
        if (!_keys.Register())
        {
            return;
        }

        // Only actions that are not held are counted, and the total is
        // GlobalHotKeys.Registered(false).
        var count = _keys.Registered.Count(action => !GlobalHotKeys.IsHeld(action));
        Taltenor.Core.App.Log.App($"hotkeys: registered {count} of {GlobalHotKeys.Registered(false).Count}");

        if (!IncludesOptIn)
        {
            Taltenor.Core.App.Log.App("push to talk: not enabled (switch it on in Settings, Devices)");
        }
    }

    private bool RegisterKey(GlobalHotKeys.Action action)
    {
        // MOD_NOREPEAT stops keyboard autorepeat from sending repeated WM_HOTKEY while the keys
        // stay down. The action's enum value doubles as the hotkey id, and WindowProc maps wParam
        // back to an action.
        var modifiers = (uint)GlobalHotKeys.ModifierFlags(action) | 0x4000; // MOD_NOREPEAT
        if (RegisterHotKey(_window, (int)action, modifiers, GlobalHotKeys.VirtualKey(action)))
        {
            return true;
        }
        // GetLastWin32Error is meaningful here because RegisterHotKey is imported with
        // SetLastError = true.
        var error = Marshal.GetLastWin32Error(); // 1409 hot key already registered by another app
        Taltenor.Core.App.Log.App($"hotkey {GlobalHotKeys.DescribedShortcut(action)} unavailable (error {error})");
        return false;
    }

    public void Unregister()
    {
        if (_keys.Unregister())
        {
            Taltenor.Core.App.Log.App("hotkeys: unregistered");
        }
    }

    public void ApplyOptIn(bool includes)
    {
        IncludesOptIn = includes;

        // ChangeFor weighs whether registrations are live, whether a hook is present and the new
        // opt-in. Any other result leaves the hook as it is.
        switch (PushToTalkHook.ChangeFor(_keys.IsLive, _hook != 0, includes))
        {
            case PushToTalkHook.Change.Install:
                InstallHook();
                break;

            case PushToTalkHook.Change.Remove:
                RemoveHook();
                Taltenor.Core.App.Log.App("push to talk: not enabled (switch it on in Settings, Devices)");
                break;
        }
    }

    public void Dispose()
    {
        // Hotkeys are tied to the window handle, so they are released before the window is
        // destroyed.
        Unregister();
        if (_window != 0)
        {
            DestroyWindow(_window);
        }
        _window = 0;
    }

    private void EnsureWindow()
    {
        // Only one window is created per instance, so calling Register again reuses it.
        if (_window != 0)
        {
            return;
        }

        var instance = GetModuleHandle(null);
        const string className = "TaltenorHotKeys";

        var windowClass = new WndClassEx
        {
            Size = (uint)Marshal.SizeOf<WndClassEx>(),
            WindowProc = Marshal.GetFunctionPointerForDelegate(_windowProc),
            Instance = instance,
            ClassName = className,
        };
        RegisterClassEx(ref windowClass);

        _window = CreateWindowEx(0, className, "", 0, 0, 0, 0, 0, HwndMessage, 0, instance, 0);
        if (_window == 0)
        {
            Taltenor.Core.App.Log.App($"hotkeys: no message window (error {Marshal.GetLastWin32Error()})");
        }
    }

    private nint WindowProc(nint window, uint message, nint wParam, nint lParam)
    {
        // Enum.IsDefined drops ids that don't name an action. Returning 0 marks the message
        // handled.
        if (message == WmHotKey && Enum.IsDefined((GlobalHotKeys.Action)(int)wParam))
        {
            var action = (GlobalHotKeys.Action)(int)wParam;

            // Held actions are driven by the keyboard hook instead.
            if (!GlobalHotKeys.IsHeld(action))
            {
                // TryEnqueue runs the handler later on the UI dispatcher, with the action captured
                // by value.
                _ui.TryEnqueue(() => OnAction?.Invoke(action));
            }
            return 0;
        }

        return DefWindowProc(window, message, wParam, lParam);
    }

    // Low level hook, on the UI thread that installed it.
    private void InstallHook()
    {
        if (_hook != 0)
        {
            return;
        }

        // Start from nothing, then pick up the modifiers that are already
        // held down when the hook goes in.
        _pushToTalk.Reset();
        // If Alt is already held when the hook goes in and Space is then pressed, PushToTalkKeys
        // still sees Alt down. The high bit of GetAsyncKeyState means the key is down now.
        foreach (var key in PushToTalkKeys.TrackedModifiers)
        {
            if ((GetAsyncKeyState(key) & 0x8000) != 0)
            {
                _pushToTalk.Key(key, true);
            }
        }

        _toldInjected = false;

        // With low level hooks Windows calls back on the installing thread
        // through its message loop.
        _hook = SetWindowsHookEx(WhKeyboardLl, _hookProc, GetModuleHandle(null), 0);
        Taltenor.Core.App.Log.App(_hook == 0 ? PushToTalkHook.Unavailable(Marshal.GetLastWin32Error()) : "push to talk: registered (hold Alt+Space)");
    }

    private void RemoveHook()
    {
        if (_hook == 0)
        {
            return;
        }

        UnhookWindowsHookEx(_hook);
        _hook = 0;
        Taltenor.Core.App.Log.App("push to talk: removed");

        // Forget anything held so the next hold starts from nothing, and
        // report a release if it was still down.
        if (_pushToTalk.Reset())
        {
            Held(false);
        }
    }

    private nint HookProcedure(int code, nint wParam, nint lParam)
    {
        // A negative code must go straight to CallNextHookEx without handling.
        if (code >= 0)
        {
            // For keyboard low level hooks, lParam points at a KBDLLHOOKSTRUCT.
            var info = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            var message = (int)wParam;
            // The Sys variants arrive while Alt is held, so Alt+Space comes as WM_SYSKEYDOWN and
            // must count as a press.
            var isDown = message is WmKeyDown or WmSysKeyDown;
            var isUp = message is WmKeyUp or WmSysKeyUp;

            // Our own mask key comes back through the hook, as does anything
            // another program sends; neither counts as the keyboard.
            var isMask = (info.Flags & LlkhfInjected) != 0 && info.VirtualKey == MaskKey;
            var injected = isMask || (info.Flags & LlkhfInjected) != 0;

            // Tell once when another program sends Space while Alt is down.
            if (injected && isDown && !_toldInjected && info.VirtualKey == 0x20 && (GetAsyncKeyState(0x12) & 0x8000) != 0)
            {
                _toldInjected = true;
                _ui.TryEnqueue(() => Taltenor.Core.App.Log.App("push to talk: ignored a key sent by another program (remote control or automation), only the keyboard counts"));
            }

            // Only real keyboard input drives push to talk. Injected keys, including the hook's
            // own mask key, are passed on untouched, so masking cannot feed back into
            // PushToTalkKeys.
            if ((isDown || isUp) && !injected)
            {
                var outcome = _pushToTalk.Key((ushort)info.VirtualKey, isDown);

                // Transition is null when the key changed nothing, and otherwise true for pressed
                // or false for released.
                if (outcome.Transition is { } pressed)
                {
                    Held(pressed);
                }

                if (outcome.MaskAlt)
                {
                    MaskAltMenu();
                }

                if (outcome.Swallow)
                {
                    // A nonzero return stops the key from reaching later hooks and the focused
                    // window.
                    return 1;
                }
            }
        }

        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void Held(bool pressed)
    {
        // Logging and OnHeldAction run on the dispatcher after the hook callback returns, not
        // inside it.
        _ui.TryEnqueue(() =>
        {
            Taltenor.Core.App.Log.App(pressed ? "push to talk: pressed" : "push to talk: released");
            OnHeldAction?.Invoke(GlobalHotKeys.Action.PushToTalk, pressed);
        });
    }

    // A plain press and release on a key nothing registers, so the Alt menu
    // never opens on releasing the hotkey.
    private static void MaskAltMenu()
    {
        // Type 1 is a keyboard input and Flags 2 marks the key-up, giving one press and release.
        // Both come back through the hook flagged as injected and are ignored there.
        var inputs = new[]
        {
            new Input { Type = 1, Keyboard = new KeybdInput { VirtualKey = MaskKey } },
            new Input { Type = 1, Keyboard = new KeybdInput { VirtualKey = MaskKey, Flags = 2 } },
        };
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
    }

    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);
    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size;
        public uint Style;
        public nint WindowProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string? ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KbdLlHookStruct
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    // KEYBDINPUT's ExtraInfo is ULONG_PTR, so the native struct is 16 bytes
    // on x86 and 24 on x64. sizeof(INPUT) is 28 and 40, padding included.
    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// Type and the keyboard member follow INPUT, with the union starting at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)]
        public uint Type;
        [FieldOffset(8)]
        public KeybdInput Keyboard;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WndClassEx windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint window);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, HookProc procedure, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
