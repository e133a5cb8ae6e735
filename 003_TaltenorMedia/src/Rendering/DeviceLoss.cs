namespace Taltenor.Media.Rendering;

// The HRESULTs that declare the graphics device gone. Hang and reset are losses too: everything
// created on the device is as dead as after a removal.
public static class DeviceLoss
{
    public const int Removed = unchecked((int)0x887A0005);          // DXGI_ERROR_DEVICE_REMOVED
    public const int Hung = unchecked((int)0x887A0006);             // DXGI_ERROR_DEVICE_HUNG
    public const int Reset = unchecked((int)0x887A0007);            // DXGI_ERROR_DEVICE_RESET
    public const int DriverInternal = unchecked((int)0x887A0020);   // DXGI_ERROR_DRIVER_INTERNAL_ERROR
    public const int RecreateTarget = unchecked((int)0x8899000C);   // D2DERR_RECREATE_TARGET

    /// <summary>
    /// Read unsigned, the difference puts Removed, Hung and Reset at 0 to 2; any code below Removed
    /// wraps to a huge value and fails.
    /// </summary>
    public static bool IsLoss(int hr) =>
        unchecked((uint)(hr - Removed)) <= 2u   // removal, hang, reset
        || hr == DriverInternal || hr == RecreateTarget;
}

// Where a frame's texture goes in a bubble: trimming whatever the frame is taller or wider than the
// view (the picture keeps its aspect), and the frame flipped for a mirrored feed.
public static class VideoPlacement
{
    // How much of the frame's texture a bubble shows when the frame's aspect differs from the view's
    // (filling trims the picture), and where it starts. The scales multiply the texture coordinates:
    // below one the picture fills a narrower band; a mirrored feed gets a negative horizontal scale,
    // reading from the far edge inward.
    public static (float, float, float, float) Fill(int width, int height, int viewWidth, int viewHeight, bool mirrored)
    {
        double scaleU = 1, scaleV = 1;
        // A zero or negative size keeps the full texture and avoids dividing by zero.
        if (width > 0 && height > 0 && viewWidth > 0 && viewHeight > 0)
        {
            double frame = (double)width / height, view = (double)viewWidth / viewHeight;
            // A 1920x1080 frame in a square view gives scaleU 0.5625 and offsetU 0.21875, centring
            // the kept band.
            if (frame > view) scaleU = view / frame;
            else if (frame < view) scaleV = frame / view;
        }
        double offsetU = (1 - scaleU) / 2, offsetV = (1 - scaleV) / 2;
        // Mirroring starts at the band's far edge: offset 0.125, scale 0.75 become 0.875, -0.75.
        if (mirrored) { offsetU = 1 - offsetU; scaleU = -scaleU; }
        return ((float)scaleU, (float)scaleV, (float)offsetU, (float)offsetV);
    }
}
