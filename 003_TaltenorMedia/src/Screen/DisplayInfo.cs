using System.Text.Json.Serialization;

namespace Taltenor.Media.Screen;

/// <summary>
/// A display, with the monitor handle that can cross to a helper process — a
/// <see cref="GraphicsCaptureItem"/> does not serialise. A projection recreates the
/// item in its own process from the <see cref="Monitor"/>; see
/// <see cref="DisplayPicker.CreateItem"/>.
/// </summary>
public sealed record DisplayInfo(
    [property: JsonIgnore]
    nint Monitor,
    string DeviceName,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsPrimary);
