/*
 * Translates virtual keys to characters, and checks whether characters can be typed, on one
 * keyboard layout. That layout is captured once, when Current is called, from the calling thread.
 * Character maps the key to a scan code and runs ToUnicodeEx with a made-up key state, so only the
 * shift argument affects the result. Types asks VkKeyScanEx whether some key combination yields
 * the character.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.Settings;

namespace Taltenor.App.Shortcuts;

/// <summary>
/// Characters that keys produce on the keyboard layout of the thread that
/// created this instance.
/// </summary>
internal sealed class ThreadKeyboardLayout : IKeyboardLayoutCharacters
{
    private const byte Down = 0x80;
    private const int VkShift = 0x10;
    private const uint MapVkToScanCode = 0;
    /// <summary>
    /// This flag keeps ToUnicodeEx from changing the thread's own keyboard state, such as a dead
    /// key in progress.
    /// </summary>
    private const uint DoNotChangeKeyboardState = 4;

    private readonly nint _layout;

    private ThreadKeyboardLayout(nint layout)
    {
        _layout = layout;
    }

    /// <summary>
    /// Thread id 0 asks for the calling thread's layout, which stays fixed for this instance.
    /// </summary>
    public static ThreadKeyboardLayout Current() => new(GetKeyboardLayout(0));

    public char? Character(ushort virtualKey, bool shift)
    {
        // A fresh key state with at most Shift down, so keys held right now
        // don't change the result.
        var state = new byte[256];
        if (shift)
        {
            state[VkShift] = Down;
        }

        var buffer = new char[4];
        var scanCode = MapVirtualKeyEx(virtualKey, MapVkToScanCode, _layout);
        var count = ToUnicodeEx(virtualKey, scanCode, state, buffer, buffer.Length, DoNotChangeKeyboardState, _layout);
        // Any count other than 1 gives null: 0 when the key makes no character, a negative count
        // for a dead key, and more than 1 when it makes several characters.
        if (count != 1)
        {
            return null;
        }

        return buffer[0];
    }

    /// <summary>
    /// VkKeyScanEx returns -1 when no key and shift combination on the layout produces the
    /// character.
    /// </summary>
    public bool Types(char character) => VkKeyScanEx(character, _layout) != -1;

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern short VkKeyScanEx(char character, nint layout);

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint MapVirtualKeyEx(uint code, uint mapType, nint layout);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int ToUnicodeEx(
        uint virtualKey,
        uint scanCode,
        byte[] keyState,
        [Out] char[] buffer,
        int bufferSize,
        uint flags,
        nint layout);
}
