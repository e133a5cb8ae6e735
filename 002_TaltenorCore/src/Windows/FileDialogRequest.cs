#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.Windows;

/// <summary>
/// Describes a native file-open dialog without depending on Windows.Forms.
/// </summary>
public sealed record FileDialogRequest(
    bool AllowsMultipleSelection,
    IReadOnlyList<string> Extensions,
    string? Message = null)
{
    /// <summary>Builds any-file dialog.</summary>
    public static FileDialogRequest Files(string message) =>
        new(AllowsMultipleSelection: true, Extensions: new[] { "*" }, Message: message);

    /// <summary>Builds image dialog.</summary>
    public static FileDialogRequest Images(IReadOnlyList<string> extensions) =>
        new(AllowsMultipleSelection: true, Extensions: extensions);

    /// <summary>
    /// Returns native filter value, or <c>null</c> for any file.
    /// </summary>
    public string? FilterPattern
    {
        get
        {
            // Whitespace and leading dots are stripped, so " .png " becomes "png". Entries left
            // empty are dropped.
            var normalized = Extensions
                .Select(ext => ext.Trim().TrimStart('.'))
                .Where(ext => ext.Length > 0)
                .ToList();
            // No usable extension, or any "*" entry, means all files, which is what Files asks
            // for.
            if (normalized.Count == 0 || normalized.Contains("*"))
                return null;

            // The first spelling wins and order is kept. ["png", ".PNG", "jpg"] gives
            // "*.png;*.jpg".
            return string.Join(";", normalized
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(ext => "*." + ext));
        }
    }
}
