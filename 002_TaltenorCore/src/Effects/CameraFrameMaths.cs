namespace Taltenor.Core.Effects;

/// A rectangle within a frame: origin, width and height.
public readonly record struct FrameRect(double X, double Y, double Width, double Height)
{
    /// The middles, derived rather than stored.
    public double MidX => X + Width / 2d;
    public double MidY => Y + Height / 2d;

    /// The far edges, derived rather than stored too.
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
}

/// Turns face detections into a smoothed crop that zooms in on the face and
/// eases back to the whole picture once the face is lost.
public sealed class FaceFraming
{
    /// How often the detector is asked for a face.
    public static readonly TimeSpan DetectionInterval = TimeSpan.FromSeconds(0.125);
    /// <summary>
    /// Each call to Next moves the crop 12% of the remaining distance to its target, so the gap
    /// shrinks as 0.88^n and is about halved after 6 calls.
    /// </summary>
    public const double Smoothing = 0.12;
    /// <summary>
    /// Deadzone is a share of the frame size, so on a 1920-wide frame, moves under about 23 units
    /// are ignored.
    /// </summary>
    public const double Deadzone = 0.012;
    /// <summary>
    /// Zoom never exceeds 1.8, so the crop is never smaller than 1/1.8 of the frame in either
    /// direction.
    /// </summary>
    public const double MaximumZoom = 1.8;

    /// The share of the frame's height a face is zoomed to fill.
    public const double FaceHeightShare = 0.42;

    /// The detector's box is this many times larger than Vision's, and its
    /// center sits this share of its height off Vision's.
    public const double WindowsBoxHeightRatio = 1.24;
    public const double WindowsBoxMiddleShift = 0.07;

    /// A crop counts as the whole picture when it is this close to every edge
    /// of the frame.
    public const double WholePictureTolerance = 0.5;

    /// How long a face outlives the detector.
    public static readonly TimeSpan LostFaceTimeout = TimeSpan.FromSeconds(2);

    /// The face, from the last detection, in Vision's frame -- which is what
    /// <see cref="TargetCrop"/> was built against.
    FrameRect? _lastFace;

    /// The crop the output is filming, already smoothed.
    FrameRect? _framing;

    /// Time of the last answer from the detector, which is what a miss is
    /// measured against.
    TimeSpan _lastFaceSeen;

    /// True once the timeout has eased the output back to the whole picture;
    /// the next face then starts its smoothing from the whole picture.
    bool _easedOut;

    public FrameRect? Current => _framing;

    /// The detector's answer turned into Vision's frame, which is the frame
    /// <see cref="TargetCrop"/> was built against.
    public static FrameRect VisionEquivalent(FrameRect windowsFace)
    {
        // The width is also divided by the height ratio, so the box shrinks evenly about its
        // middle. For example, a box 0.31 high becomes 0.25 high, and its middle moves 0.0217
        // further along Y.
        var height = windowsFace.Height / WindowsBoxHeightRatio;
        var middleY = windowsFace.MidY + WindowsBoxMiddleShift * windowsFace.Height;
        var width = windowsFace.Width / WindowsBoxHeightRatio;
        return new FrameRect(
            X: windowsFace.MidX - width / 2,
            Y: middleY - height / 2,
            Width: width,
            Height: height);
    }

    /// Several faces can be detected; the largest is the one taken.
    public static FrameRect? Largest(IEnumerable<FrameRect> faces)
    {
        FrameRect? largest = null;
        // On a tie the earlier face is kept. An empty sequence gives null.
        foreach (var face in faces)
            if (largest is null || face.Width * face.Height > largest.Value.Width * largest.Value.Height)
                largest = face;

        return largest;
    }

    /// The detector's last answer, turned into Vision's frame. A failed
    /// detection says nothing: the timeout is what decides when a face is gone.
    public void Detected(FrameRect? windowsFace, TimeSpan now)
    {
        // A null answer leaves _lastFaceSeen unchanged, so the timeout keeps counting from the
        // last real face.
        if (windowsFace is not { } face) return;

        _lastFace = VisionEquivalent(face);
        _lastFaceSeen = now;
    }

    /// The crop that frames the face: the height sets the zoom, the center aims
    /// the crop. <c>current</c> is kept when the new crop differs from it by
    /// less than the deadzone.
    public static FrameRect TargetCrop(FrameRect face, double frameWidth, double frameHeight, FrameRect? current)
    {
        // A face 0.3 high gives zoom 0.42/0.3 = 1.4. A face 0.1 high would give 4.2, which is
        // capped at 1.8. A face 0.5 high gives 0.84, which is raised to 1, the whole frame. The
        // 0.01 floor keeps a zero or negative height from being divided by.
        var zoom = Math.Min(MaximumZoom, Math.Max(1, FaceHeightShare / Math.Max(face.Height, 0.01)));
        var width = frameWidth / zoom;
        var height = frameHeight / zoom;
        var centerX = face.MidX * frameWidth;
        var centerY = face.MidY * frameHeight;

        // Because zoom is at least 1, the width is at most frameWidth and the upper bound is never
        // below zero, so the crop always lies inside the frame.
        var target = new FrameRect(
            X: Math.Min(Math.Max(0, centerX - width / 2), frameWidth - width),
            Y: Math.Min(Math.Max(0, centerY - height / 2), frameHeight - height),
            Width: width,
            Height: height);

        // Height is not compared because it follows the width through the same zoom.
        if (current is { } c
            && Math.Abs(target.MidX - c.MidX) < frameWidth * Deadzone
            && Math.Abs(target.MidY - c.MidY) < frameHeight * Deadzone
            && Math.Abs(target.Width - c.Width) < frameWidth * Deadzone)
            return c;

        return target;
    }

    /// Hold the last known face for <see cref="LostFaceTimeout"/>; once that
    /// expires, ease back to the whole picture and then let go. Null until
    /// there is any face.
    public FrameRect? Next(double frameWidth, double frameHeight, TimeSpan now)
    {
        if (_lastFace is not { } lastFace) return null;

        var whole = new FrameRect(0, 0, frameWidth, frameHeight);
        FrameRect target;
        // Only the time since the last non-null detection counts here.
        if (now - _lastFaceSeen >= LostFaceTimeout)
        {
            // No crop yet, or it is already whole: let go.
            if (_framing is not { } previous || IsWhole(previous, frameWidth, frameHeight))
            {
                _lastFace = null;
                _framing = null;
                _easedOut = true;
                return null;
            }
            target = whole;
        }
        else
        {
            // The smoothed crop is passed as current, so the deadzone is judged against what is
            // actually being filmed.
            target = TargetCrop(lastFace, frameWidth, frameHeight, _framing);
        }

        // The very first face snaps straight to its crop. A face that arrives after an ease-out
        // starts from the whole frame and zooms in.
        _framing ??= _easedOut ? whole : target;
        _easedOut = false;
        var prev = _framing.Value;
        // Easing toward the whole frame never lands on it exactly. IsWhole's tolerance, in frame
        // units, is what ends the ease-out.
        var framing = new FrameRect(
            X: prev.X + (target.X - prev.X) * Smoothing,
            Y: prev.Y + (target.Y - prev.Y) * Smoothing,
            Width: prev.Width + (target.Width - prev.Width) * Smoothing,
            Height: prev.Height + (target.Height - prev.Height) * Smoothing);
        _framing = framing;

        return framing;
    }

    static bool IsWhole(FrameRect crop, double frameWidth, double frameHeight) =>
        Math.Abs(crop.X) <= WholePictureTolerance
        && Math.Abs(crop.Y) <= WholePictureTolerance
        && Math.Abs(crop.MaxX - frameWidth) <= WholePictureTolerance
        && Math.Abs(crop.MaxY - frameHeight) <= WholePictureTolerance;
}
