/*
 * Turns a name into uppercase initials: FirstGraphemes(…, 1) of each of the first two
 * whitespace-separated words, FirstGraphemes(…, 2) of a single word, or "?" when the name is null
 * or blank.
 */
namespace Taltenor.Core.DesignSystem;
public static class WorkspaceInitials
{
    public static string Make(string name)
    {
        string[] parts = (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return "?";
        }

        string initials = parts.Length > 1
            ? WebAvatarMetrics.FirstGraphemes(parts[0], 1) + WebAvatarMetrics.FirstGraphemes(parts[1], 1)
            : WebAvatarMetrics.FirstGraphemes(parts[0], 2);
        return initials.ToUpperInvariant();
    }
}
