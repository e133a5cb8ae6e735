using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Effects;

/// <summary>
/// What the virtual camera has to do for one frame, given the finished mask.
/// </summary>
/// <remarks>
/// Every switch in the pipeline reduces to two questions before any pixel is
/// touched: whether the backdrop needs the mask at all, and whether there is
/// anything to do. Answering them once, here, means the pipeline can forward a
/// frame it has not touched when framing, backdrop and grade are all off.
/// </remarks>
public sealed record CameraFramePlan(
    bool Framing,
    BackgroundEffect Background,
    object? Image,
    RenderedGrade Grade)
{
    /// <summary>
    /// Whether the backdrop needs a segmentation mask at all.
    /// </summary>
    public bool NeedsMask => Background is not BackgroundEffect.None;

    /// <summary>
    /// Whether the frame can be forwarded untouched: nothing is framed, no
    /// backdrop is drawn, and every control of the grade is at its rest point.
    /// </summary>
    public bool IsPassThrough => !Framing && !NeedsMask && Grade.IsIdentity;
}
