using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

/// <summary>
/// One person on a meeting's guest list: either an email already typed in, or a suggestion
/// picked from the workspace members. Port of iOS <c>InviteeChip.swift</c>.
/// </summary>
public sealed record InviteeChip(string Email, string? UserId = null, string? Name = null, string? AvatarUrl = null)
{
    /// <summary>Stable key for the chip list, so a re-render keeps table state.</summary>
    public string Id => Email;

    /// <summary>
    /// Only a null name falls back to the email; an empty name gives an empty label.
    /// </summary>
    public string Label => Name ?? Email;
}
