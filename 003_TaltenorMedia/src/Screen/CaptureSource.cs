using Taltenor.Core.Sharing;
using Windows.Graphics.Capture;

namespace Taltenor.Media.Screen;

/// <summary>
/// An in-process source for the sender pipeline — a <see cref="GraphicsCaptureItem"/>
/// plus the shared surface it renders into. Discovery of what *can* be captured is
/// <see cref="IScreenCapture"/>'s job; this is just the handle the rendering stack
/// consumes.
/// </summary>
public sealed record CaptureSource(
    GraphicsCaptureItem Item,
    ShareSurface Surface,
    string DisplayId);
