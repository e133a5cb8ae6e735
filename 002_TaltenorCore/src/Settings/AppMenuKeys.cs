namespace Taltenor.Core.Settings;

// The virtual keys the accelerators arrive as, matched the way the window procedure
// reads them: the key carries the modifiers as flags alongside it, so the same
// binding is written once here.
public static class AppMenuKeys
{
    public const ushort Comma = 0xBC;
    public const ushort Slash = 0xBF;
    public const ushort Escape = 0x1B;

    // Which command a keystroke runs, given the modifiers it arrived with. Where the
    // layout can type a command's character, the keystroke matches by the character
    // it types, shift included; otherwise it matches by the virtual key, without
    // shift. With no layout, the virtual keys are all that is compared.
    public static AppMenuCommand? Command(
        ushort virtualKey,
        bool control,
        bool shift,
        bool alt,
        bool windows,
        IKeyboardLayoutCharacters? layout = null)
    {
        // Alt or Windows held never runs a command, since no binding here uses either.
        if (alt || windows) return null;
        foreach (var (command, key, character, shortcutControl, _) in All)
        {
            // Control must agree both ways: Esc alone runs Escape, but Ctrl+Esc runs nothing.
            if (shortcutControl != control) continue;
            if (character is { } named && layout is not null && layout.Types(named))
            {
                // Once the layout can type the character, the virtual key no longer counts for
                // this entry, so a key that types something else on this layout does not run it.
                if (layout.Character(virtualKey, shift) != named) continue;
                return command;
            }
            // Shift rules out a virtual-key match, so Ctrl+Shift+Q does not quit.
            if (shift || key != virtualKey) continue;
            return command;
        }
        return null;
    }

    // The binding each command answers to — the one place the accelerators are
    // written down: `Command` matches its virtual keys, the menus draw the text.
    public static readonly IReadOnlyList<(AppMenuCommand Command, ushort Key, char? Character, bool Control, string Shortcut)> All =
    [
        (AppMenuCommand.OpenSettings, Comma, ',', true, "Ctrl+,"),
        (AppMenuCommand.ShowShortcuts, Slash, '/', true, "Ctrl+/"),
        (AppMenuCommand.Escape, Escape, null, false, "Esc"),
        (AppMenuCommand.Quit, (ushort)'Q', null, true, "Ctrl+Q"),
        (AppMenuCommand.CloseWindow, (ushort)'W', null, true, "Ctrl+W"),
    ];
}
