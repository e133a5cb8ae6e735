namespace Taltenor.App.DesignSystem;

internal sealed partial class BubbleAura
{
    /// <summary>
    /// Draws the aura as it stands now, and keeps the frame loop running while there is motion to draw: the
    /// speaking pulse or a transition still settling. A fixed <see cref="PulseOverride"/> draws once.
    /// </summary>
    void Refresh()
    {
        Draw();
        // Draw always runs so the frame is current; Start returns at once when the loop is already
        // running.
        if (IsLoaded && PulseOverride is null && (_isSpeaking || _from is not null)) Start();
    }
}
