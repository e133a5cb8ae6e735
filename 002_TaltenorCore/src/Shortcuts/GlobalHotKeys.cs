/*
 * Maps each call shortcut to its key and modifier flags, registers them through callbacks the
 * caller supplies, and tracks key state for the held Alt+Space push-to-talk combination.
 * GlobalHotKeys is the fixed table. HotKeyRegistrations walks its filtered list, sending ordinary
 * keys to the register callback and the held action to the hook callbacks, and remembers what
 * succeeded so Unregister can undo it. PushToTalkHook decides whether the hook should be added or
 * removed. PushToTalkKeys takes each key event passed to it and says whether to swallow it and
 * whether push-to-talk flipped.
 */
namespace Taltenor.Core.Shortcuts;

using System;
using System.Collections.Generic;
using System.Linq;

public static class GlobalHotKeys {
    public enum Action : int {
        ToggleMicrophone = 1,
        ToggleCamera = 2,
        LeaveCall = 3,
        ToggleFloatingDock = 4,
        ToggleScreenShare = 5,
        ToggleDeafen = 6,
        PushToTalk = 7,
    }

    [Flags]
    public enum Modifiers : uint {
        None = 0,
        Alt = 0x0001,
        Control = 0x0002,
        Shift = 0x0004,
        Win = 0x0008,
        NoRepeat = 0x4000,
    }

    /// <summary>
    /// Enum.GetValues returns the members in ascending value order, so Registered and Register see
    /// PushToTalk last.
    /// </summary>
    public static readonly IReadOnlyList<Action> AllCases = Enum.GetValues<Action>();

    /// <summary>
    /// This switch must stay in step with ModifierFlags and DescribedShortcut, since nothing ties
    /// the three together; a new Action member throws here until a case is added.
    /// </summary>
    public static ushort VirtualKey(this Action action) {
        switch (action) {
        case Action.ToggleMicrophone: return 0x4D;
        case Action.ToggleCamera: return 0x56;
        case Action.LeaveCall: return 0x4C;
        case Action.ToggleFloatingDock: return 0x46;
        case Action.ToggleScreenShare: return 0x53;
        case Action.ToggleDeafen: return 0x44;
        case Action.PushToTalk: return 0x20;
        default: throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>
    /// Every action but PushToTalk shares Control plus Shift, so a new action gets that pair
    /// without a case here.
    /// </summary>
    public static Modifiers ModifierFlags(this Action action) {
        switch (action) {
        case Action.PushToTalk: return Modifiers.Alt;
        default: return Modifiers.Control | Modifiers.Shift;
        }
    }

    public static bool IsHeld(this Action action) => action == Action.PushToTalk;

    /// <summary>
    /// PushToTalk is the only action that is both held and opt-in, so Registered(false) drops
    /// exactly the action that needs the hook.
    /// </summary>
    public static bool IsOptIn(this Action action) => action == Action.PushToTalk;

    public static string DescribedShortcut(this Action action) {
        switch (action) {
        case Action.ToggleMicrophone: return "Ctrl+Shift+M";
        case Action.ToggleCamera: return "Ctrl+Shift+V";
        case Action.LeaveCall: return "Ctrl+Shift+L";
        case Action.ToggleFloatingDock: return "Ctrl+Shift+F";
        case Action.ToggleScreenShare: return "Ctrl+Shift+S";
        case Action.ToggleDeafen: return "Ctrl+Shift+D";
        case Action.PushToTalk: return "Alt+Space (hold)";
        default: throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    public static IReadOnlyList<Action> Registered(bool includesOptIn) {
        return AllCases.Where(action => !IsOptIn(action) || includesOptIn).ToList();
    }
}

/// <summary>
/// Owns the set of live shortcuts without touching the operating system itself: every registration,
/// hook install and removal goes through the five delegates given to the constructor.
/// </summary>
public sealed class HotKeyRegistrations {
    readonly Func<GlobalHotKeys.Action, bool> _registerKey;
    readonly Action<GlobalHotKeys.Action> _unregisterKey;
    readonly Action _installHook;
    readonly Action _removeHook;
    readonly Func<bool> _isHookInstalled;
    /// <summary>
    /// Holds only the actions whose register callback returned true, so Unregister never releases a
    /// key that was never taken.
    /// </summary>
    readonly List<GlobalHotKeys.Action> _registered = new List<GlobalHotKeys.Action>();

    public HotKeyRegistrations(
        Func<GlobalHotKeys.Action, bool> registerKey,
        Action<GlobalHotKeys.Action> unregisterKey,
        Action installHook,
        Action removeHook,
        Func<bool> isHookInstalled
    ) {
        _registerKey = registerKey;
        _unregisterKey = unregisterKey;
        _installHook = installHook;
        _removeHook = removeHook;
        _isHookInstalled = isHookInstalled;
    }

    public bool IncludesOptIn { get; set; }
    public bool IsLive { get; private set; }
    public bool IsRegistered {
        get {
            // The hook is asked each time rather than cached, so a hook installed or removed
            // outside this class changes the answer.
            return _registered.Count > 0 || _isHookInstalled();
        }
    }
    public IReadOnlyList<GlobalHotKeys.Action> Registered {
        get {
            if (_isHookInstalled()) {
                // Push-to-talk never enters _registered, so it is appended here while the hook is
                // up; both branches build a new list, leaving callers no handle on the internal
                // one.
                return [.. _registered, GlobalHotKeys.Action.PushToTalk];
            }
            return [.. _registered];
        }
    }

    public bool Register() {
        // A second call while anything is still held returns false, so Unregister must run before
        // registering again; if every key failed and no hook went in, a later call may retry.
        if (IsRegistered) {
            return false;
        }
        // IsLive turns true even when every registration fails.
        IsLive = true;
        foreach (var action in GlobalHotKeys.Registered(IncludesOptIn)) {
            // A held action needs both press and release, so it goes to the hook and stays out of
            // _registered.
            if (GlobalHotKeys.IsHeld(action)) {
                _installHook();
                continue;
            }
            if (_registerKey(action)) {
                _registered.Add(action);
            }
        }
        return true;
    }

    public bool Unregister() {
        var was = IsLive;
        // IsLive is cleared before the callbacks run; the return value tells the caller whether a
        // Register had been in effect.
        IsLive = false;
        foreach (var action in _registered) {
            _unregisterKey(action);
        }
        _registered.Clear();
        // The hook is removed whether or not Register installed it.
        _removeHook();
        return was;
    }
}

public static class PushToTalkHook {
    public enum Change : int {
        None = 0,
        Install = 1,
        Remove = 2,
    }

    /// <summary>
    /// The hook should exist only when the keys are live and push to talk is enabled. Live, enabled
    /// and not installed gives Install; not live but installed gives Remove; a state that already
    /// matches gives None.
    /// </summary>
    public static Change ChangeFor(bool keysLive, bool isInstalled,
                                   bool isEnabled) {
        if (keysLive && isEnabled) {
            return isInstalled ? Change.None : Change.Install;
        }
        return isInstalled ? Change.Remove : Change.None;
    }

    public const string Registered = "push to talk: registered (hold Alt+Space)";
    public const string NotEnabled = "push to talk: not enabled (switch it on in Settings, Devices)";
    public const string Removed = "push to talk: removed";
    public const string Pressed = "push to talk: pressed";
    public const string Released = "push to talk: released";
    public const string IgnoredInjected = "push to talk: ignored a key sent by another program (remote control or automation), only the keyboard counts";

    public static string Unavailable(int error) {
        return $"push to talk: unavailable (error {error})";
    }

    public static string Microphone(bool isOn) {
        return $"push to talk: microphone {(isOn ? "on" : "off")}";
    }
}

public sealed class PushToTalkKeys {
    public const ushort Space = 0x20;
    public const ushort Shift = 0x10;
    public const ushort Control = 0x11;
    public const ushort Alt = 0x12;
    public const ushort LeftShift = 0xA0;
    public const ushort RightShift = 0xA1;
    public const ushort LeftControl = 0xA2;
    public const ushort RightControl = 0xA3;
    public const ushort LeftAlt = 0xA4;
    public const ushort RightAlt = 0xA5;
    public const ushort LeftWin = 0x5B;
    public const ushort RightWin = 0x5C;

    public static readonly IReadOnlyList<ushort> TrackedModifiers = [
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        LeftWin, RightWin,
    ];

    /// <summary>
    /// Transition is true on press, false on release and null when push-to-talk did not change;
    /// MaskAlt reports that a Space was swallowed while Alt was down.
    /// </summary>
    public readonly record struct KeyResult(bool Swallow, bool? Transition, bool MaskAlt) {
        public static readonly KeyResult PassThrough = new KeyResult(
            Swallow: false, Transition: null, MaskAlt: false
        );
    }

    public bool IsHeld { get; private set; }

    /// <summary>
    /// Any of the three Alt codes in _down keeps Alt counted as down.
    /// </summary>
    bool IsAltDown {
        get {
            return _down.Contains(Alt) || _down.Contains(LeftAlt) || _down.Contains(RightAlt);
        }
    }

    /// <summary>
    /// Alt is absent here, so Alt+Space with Shift, Control or Win also down passes through
    /// untouched.
    /// </summary>
    static readonly ushort[] s_others = [
        Shift, LeftShift, RightShift, Control, LeftControl, RightControl,
        LeftWin, RightWin,
    ];

    bool IsOtherModifierDown {
        get {
            return _down.Overlaps(s_others);
        }
    }

    /// <summary>
    /// Set when a Space press is claimed and cleared only on the last Alt release or Reset, so it
    /// outlives the Space release.
    /// </summary>
    bool _swallowedSinceAlt;

    static bool IsAltKey(ushort key) {
        return key == Alt || key == LeftAlt || key == RightAlt;
    }

    public KeyResult Key(ushort virtualKey, bool isDown) {
        if (virtualKey == Space) {
            if (isDown) {
                // A repeated key-down while held is swallowed without a second press transition.
                if (IsHeld) {
                    return new KeyResult(
                        Swallow: true, Transition: null,
                        MaskAlt: false
                    );
                }
                // Space is never put in _down, so only the modifiers decide; a plain Space or
                // Control+Alt+Space passes through.
                if (!IsAltDown || IsOtherModifierDown) {
                    return KeyResult.PassThrough;
                }
                IsHeld = true;
                _swallowedSinceAlt = true;
                return new KeyResult(
                    Swallow: true, Transition: true,
                    MaskAlt: false
                );
            }
            // Only a release that follows a claimed press is swallowed.
            if (!IsHeld) {
                return KeyResult.PassThrough;
            }
            IsHeld = false;
            return new KeyResult(
                Swallow: true, Transition: false,
                MaskAlt: false
            );
        }
        // Every other key is tracked on press and passed through; only a release can end
        // push-to-talk.
        if (isDown) {
            _down.Add(virtualKey);
            return KeyResult.PassThrough;
        }
        _down.Remove(virtualKey);
        // Only the release of the last Alt key down matters: with LeftAlt and RightAlt both held,
        // lifting one passes through and keeps push-to-talk on.
        if (!IsAltKey(virtualKey) || IsAltDown) {
            return KeyResult.PassThrough;
        }
        // Trace: LeftAlt down, Space down (press, swallowed), Space up (release, swallowed), then
        // LeftAlt up gives Swallow false, Transition null, MaskAlt true.
        var mask = _swallowedSinceAlt;
        _swallowedSinceAlt = false;
        // If Alt comes up before Space, push-to-talk ends here, and the later Space release passes
        // through since IsHeld is already false; the Alt release itself is not swallowed.
        if (IsHeld) {
            IsHeld = false;
            return new KeyResult(
                Swallow: false, Transition: false,
                MaskAlt: mask
            );
        }
        return new KeyResult(
            Swallow: false, Transition: null,
            MaskAlt: mask
        );
    }

    readonly HashSet<ushort> _down = new HashSet<ushort>();

    /// <summary>
    /// Returns whether push-to-talk was held at the moment of clearing; no release transition is
    /// reported for it.
    /// </summary>
    public bool Reset() {
        var was = IsHeld;
        IsHeld = false;
        _down.Clear();
        _swallowedSinceAlt = false;
        return was;
    }
}
