// LocalAnnotationDrawingController.swift — the input kinds the platform
// input monitor forwards to the drawing controller.

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The intake kind of one forwarded input (the platform input-monitor
/// callback).
/// </summary>
public enum InputKind
{
    /// <summary>
    /// Only presses are forwarded here: no key or button releases, no movement.
    /// </summary>
    KeyDown,
    LeftMouseDown,
    RightMouseDown,
    OtherMouseDown,
}
