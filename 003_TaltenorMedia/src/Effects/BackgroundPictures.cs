using System.Collections.Concurrent;
using Taltenor.Core.Effects;
using Taltenor.Media.Screen;

namespace Taltenor.Media.Effects;

/// <summary>
/// A backdrop picture being read and decoded off the frame thread: pending until it is,
/// then its <see cref="WatermarkImage"/>, or nothing when it would not load.
/// </summary>
public sealed class PictureHandle
{
    private volatile WatermarkImage? _image;
    private volatile bool _pending = true;

    internal PictureHandle(Func<Task<WatermarkImage?>> load, Action<string>? log = null)
    {
        // The load starts on construction and is not awaited; a failure is logged and never
        // thrown.
        _ = Task.Run(async () =>
        {
            try
            {
                // A load that returns null counts as failed too, without a log line.
                _image = await load();
            }
            catch (Exception error)
            {
                log?.Invoke($"camera effects: the backdrop picture would not load ({error.GetType().Name}: {error.Message})");
            }
            finally
            {
                // Cleared after the image is written; both fields are volatile, so whoever sees
                // IsPending false also sees the image.
                _pending = false;
            }
        });
    }

    /// <summary>The decoded picture; null while pending or when it failed.</summary>
    public object? Image => _image;

    public bool IsPending => _pending;
}

/// <summary>
/// Turns a backdrop the library names into a picture to draw: a preset from the Backgrounds
/// folder shipped beside the executable (kept once loaded), the user's own from its file (read
/// afresh each time it is chosen, as it is replaced in place).
/// </summary>
public static class BackgroundPictures
{
    private static readonly ConcurrentDictionary<string, PictureHandle> Presets = new(StringComparer.Ordinal);
    private static readonly string[] Extensions = [".jpg", ".png", ".webp"];

    /// <summary>Where the presets are shipped.</summary>
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources", "Backgrounds");

    public static Action<string>? Log { get; set; }

    /// <summary>
    /// A preset is loaded once per Id and its handle kept, a failed one too; a custom picture gets
    /// a new load on every call.
    /// </summary>
    public static object? Resolve(BackgroundLibrary.ImageSource source) => source switch
    {
        BackgroundLibrary.ImageSource.Preset preset when PresetPath(preset.ResourceName) is { } path =>
            Presets.GetOrAdd(preset.Id, _ => Load(path)),
        BackgroundLibrary.ImageSource.Custom custom when File.Exists(custom.Path) => Load(custom.Path),
        _ => null,
    };

    /// <summary>The preset's file in <see cref="Folder"/>, whichever picture format it was shipped in.</summary>
    internal static string? PresetPath(string resourceName) =>
        Extensions.Select(extension => Path.Combine(Folder, resourceName + extension)).FirstOrDefault(File.Exists);

    private static PictureHandle Load(string path) =>
        new(async () => await WatermarkImage.DecodeAsync(await File.ReadAllBytesAsync(path)), Log);
}
