namespace Taltenor.Core.Settings;

/// <summary>
/// The current keyboard layout's characters, for labelling shortcuts.
/// </summary>
public interface IKeyboardLayoutCharacters
{
    /// <summary>The character the key types, or null when it types none.</summary>
    char? Character(ushort virtualKey, bool shift);

    /// <summary>Whether the layout can type the character.</summary>
    bool Types(char character);
}
