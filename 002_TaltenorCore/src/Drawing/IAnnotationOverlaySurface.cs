namespace Taltenor.Core.Drawing;

/// <summary>
/// The annotation window's display inventory — the narrow seam through which
/// the viewing flow asks <c>HasDisplay</c>, <c>Show</c> and <c>Hide</c>,
/// without depending upon the concrete window.
/// </summary>
public interface IAnnotationOverlaySurface
{
    /// <summary>
    /// Whether a display with this stable identifier is currently one of the
    /// window's overlay displays.
    /// </summary>
    bool HasDisplay(string displayId);

    /// <summary>
    /// Shows the cursor-following overlay view on the named display.
    /// </summary>
    void Show(string displayId);

    /// <summary>
    /// Hides the cursor-following overlay view.
    /// </summary>
    void Hide();
}
