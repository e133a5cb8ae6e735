using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Taltenor.Core.App;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Effects;

/// <summary>
/// The backdrops Taltenor paints behind the user, and where their own lives.
/// </summary>
/// <remarks>
/// There are two kinds of backdrop: bundled presets, and a custom image that
/// is the user's own, kept in the application's data folder.
/// </remarks>
public static class BackgroundLibrary
{
    /// <summary>The stored source of a custom image.</summary>
    public const string CustomSource = "custom";

    /// <summary>The stored source of the workspace backdrop.</summary>
    public const string WorkspaceSource = "workspace";

    /// <summary>
    /// The largest side a stored backdrop is allowed to have, measured in pixels.
    /// </summary>
    public const double MaximumDimension = 1920;

    /// <summary>
    /// Where the user's custom backdrop is kept. The folder is created when
    /// missing; a failure to create it is ignored.
    /// </summary>
    public static string? CustomImagePath
    {
        get
        {
            string folder = AppDataFolder.Root;
            try
            {
                // Only I/O and access errors are swallowed, and the path is still returned, so a
                // later write there can fail.
                Directory.CreateDirectory(folder);
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
            {
            }
            // The file name is fixed, so there is only ever one custom backdrop and saving a new
            // one replaces it.
            return Path.Combine(folder, "background.png");
        }
    }

    /// <summary>
    /// The dimensions an image must be scaled down to so neither side exceeds
    /// <paramref name="maximum"/>, keeping its shape, or its own dimensions when
    /// it is already small enough.
    /// </summary>
    /// <remarks>
    /// It never enlarges.
    /// </remarks>
    public static (int Width, int Height) DownscaledSize(
        int width, int height, double maximum = MaximumDimension)
    {
        double w = width;
        double h = height;
        // Capping the scale at 1 keeps small images at their own size: 3840×2160 gives a scale of
        // 0.5 and becomes 1920×1080, while 800×600 stays 800×600.
        double scale = SwiftMath.Min(1, maximum / SwiftMath.Max(w, h));
        // Halves round up, so 3840×2161 becomes 1920×1081 rather than the 1920×1080 that banker's
        // rounding would give.
        return ((int)Math.Round(w * scale, MidpointRounding.AwayFromZero),
            (int)Math.Round(h * scale, MidpointRounding.AwayFromZero));
    }

    /// <summary>Whether the user has chosen a custom backdrop.</summary>
    public static bool HasCustomImage => File.Exists(CustomImagePath);

    /// <summary>Whether <paramref name="id"/> names one of the bundled presets.</summary>
    public static bool IsPreset(string id) => Presets.Any(preset => preset.Id == id);

    /// <summary>The library's own names for the backdrops a user picks among.</summary>
    public static readonly IReadOnlyList<Preset> Presets =
    [
        new("office", "Office", new WindowsWords("windowsApp.background.office", "Office")),
        new("warm", "Warm", new WindowsWords("windowsApp.background.warm", "Warm")),
        new("cool", "Cool", new WindowsWords("windowsApp.background.cool", "Cool")),
        new("forest", "Forest", new WindowsWords("windowsApp.background.forest", "Forest"))
    ];

    /// <summary>A backdrop shipped in the app, with its localized words.</summary>
    public sealed record Preset(string Id, string Label, WindowsWords Words)
    {
        public string Text(Localization localization) => Words.Text(localization);
    }

    /// <summary>Where a remembered backdrop points.</summary>
    public abstract record ImageSource
    {
        /// <summary>
        /// The private constructor limits sources to the nested Preset and Custom records.
        /// </summary>
        private ImageSource()
        {
        }

        public sealed record Preset(string Id) : ImageSource
        {
            /// <summary>
            /// For example, "warm" gives "Background-warm".
            /// </summary>
            public string ResourceName => $"Background-{Id}";
        }

        public sealed record Custom(string Path) : ImageSource;
    }

    /// <summary>
    /// Resolves the source a stored choice names, or <c>null</c> for any value
    /// this version does not know.
    /// </summary>
    public static ImageSource? Source(string source)
    {
        if (source is null)
        {
            return null;
        }

        // The custom source is tested before the presets, and "workspace" is neither, so it
        // resolves to null here.
        return source switch
        {
            CustomSource => new ImageSource.Custom(CustomImagePath!),
            _ when IsPreset(source) => new ImageSource.Preset(source),
            _ => null
        };
    }
}
