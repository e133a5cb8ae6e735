namespace Taltenor.Core.Drawing;

/// <summary>
/// The LiveKit data-packet send a local annotation emission dispatches
/// through. The platform lane supplies
/// the data publish on the Drawing topic.
/// </summary>
public interface IDrawingPublisher
{
    /// <summary>
    /// Publishes a drawing payload on the Taltenor drawing topic and reports
    /// the platform failure verbatim.
    /// </summary>
    Task PublishDrawingAsync(DrawingPayload payload);
}
