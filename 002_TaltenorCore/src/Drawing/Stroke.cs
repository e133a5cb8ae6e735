using System.Runtime.CompilerServices;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Drawing;

/// <summary>
/// A freehand stroke, keyed by the measurement the sender took rather than pixels.
///
/// Coordinates are content-relative: a fraction of the Share page's width and height.
/// Desktop and the Android tablet show the same page at different physical sizes, so a stroke
/// pinned to pixels lands on the wrong part of the wall. One pinned to the page is wrong by
/// the same proportion on both.
/// </summary>
public sealed record Stroke
{
    public string Id { get; init; }
    public string ShareId { get; init; }
    public string AuthorIdentity { get; init; }

    /// <summary>
    /// <c>mouseMove</c>'s <c>lineWidthFactor</c>, scaled by the sender's canvas width when the
    /// width was measured: stroke width is this times the canvas width.
    ///
    /// It is already content-relative — <c>thickness × width<sub>src</sub> / width<sub>viewport</sub></c> —
    /// so the receiver multiplies by its own canvas width and needs no pen width, because
    /// <c>thickness × width<sub>src</sub></c> is the pen's width specification in pixels.
    /// </summary>
    public double WidthFactor { get; init; }
    public string Color { get; init; }
    /// <summary>
    /// Appending builds a new list rather than adding to this one.
    /// </summary>
    public IReadOnlyList<CGPoint> Points { get; init; }
    public bool IsComplete { get; init; }
    /// <summary>
    /// Null means the stroke is still being drawn and Opacity returns 1. Appending and Completed
    /// both set it.
    /// </summary>
    public DateTimeOffset? SettledAt { get; init; }

    /// <summary>
    /// Sets all eight properties, in declaration order.
    /// </summary>
    public Stroke(
        string Id,
        string ShareId,
        string AuthorIdentity,
        double WidthFactor,
        string Color,
        IReadOnlyList<CGPoint> Points,
        bool IsComplete,
        DateTimeOffset? SettledAt)
    {
        this.Id = Id;
        this.ShareId = ShareId;
        this.AuthorIdentity = AuthorIdentity;
        this.WidthFactor = WidthFactor;
        this.Color = Color;
        this.Points = Points;
        this.IsComplete = IsComplete;
        this.SettledAt = SettledAt;
    }

    /// <summary>
    /// The order matches the constructor, so positional construction and deconstruction line up.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string ShareId,
        out string AuthorIdentity,
        out double WidthFactor,
        out string Color,
        out IReadOnlyList<CGPoint> Points,
        out bool IsComplete,
        out DateTimeOffset? SettledAt)
    {
        Id = this.Id;
        ShareId = this.ShareId;
        AuthorIdentity = this.AuthorIdentity;
        WidthFactor = this.WidthFactor;
        Color = this.Color;
        Points = this.Points;
        IsComplete = this.IsComplete;
        SettledAt = this.SettledAt;
    }

    /// <summary>A finished stroke stays at full strength for this long...</summary>
    public static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(1.5);

    /// <summary>...then fades out over this long.</summary>
    public static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(1.2);

    /// <summary>
    /// A stroke the drawer has stopped adding to for this long is a finished one,
    /// so <see cref="Opacity"/> treats it as completed — it holds then fades. A guest's pen
    /// that goes quiet without raising mid-stroke never fires <c>isComplete</c> on its own,
    /// which would otherwise pin the stroke at full opacity forever.
    /// </summary>
    public static readonly TimeSpan IdleCompletion = TimeSpan.FromSeconds(1.2);

    /// <summary>
    /// 1 while held at full strength, easing to 0.
    ///
    /// Measured against <paramref name="at"/>, or the current time when none is given.
    /// </summary>
    public double Opacity(DateTimeOffset? at = null)
    {
        // Without a settle time the stroke stays at full strength, whatever at says.
        if (SettledAt is not { } settled) return 1;

        // Passing at makes the result repeatable. Without it every call reads the system clock, so
        // two calls can disagree.
        DateTimeOffset now = at ?? TimeProvider.System.GetUtcNow();
        // This is negative when at is before the settle time, and the hold checks below then
        // return 1.
        double sinceSettled = (now - settled).TotalSeconds;

        // A stroke without isComplete that goes quiet this long is finished, not held: it
        // holds to HoldDuration and then fades rather than staying pinned at full opacity,
        // regardless of whether an isComplete the guest's client never sent ever arrives.
        if (!IsComplete && sinceSettled < IdleCompletion.TotalSeconds) return 1;

        // An idle-completed stroke starts its hold only after IdleCompletion. It is fully gone 3.9
        // s after settling (1.2 + 1.5 + 1.2), against 2.7 s for a completed one.
        double afterHold = IsComplete ? sinceSettled : sinceSettled - IdleCompletion.TotalSeconds;
        if (afterHold <= HoldDuration.TotalSeconds) return 1;

        // A completed stroke settled 2.1 s ago gives (2.1 − 1.5) / 1.2 = 0.5, so opacity 0.5.
        double fadeProgress = (afterHold - HoldDuration.TotalSeconds) / FadeDuration.TotalSeconds;
        // The fade is clamped at 0, so opacity never goes negative once it has run out, and IsGone
        // is true from then on.
        return SwiftMath.Max(0, 1 - fadeProgress);
    }

    /// <summary>True once the stroke has faded to nothing; it should be dropped.</summary>
    public bool IsGone(DateTimeOffset? at = null) => Opacity(at) <= 0;

    /// <summary>
    /// A new stroke with <paramref name="more"/> appended and its settle time pushed to
    /// <paramref name="at"/>, or now.
    ///
    /// Points only ever arrive in order, so appending is fine; the events arrive through APNs,
    /// which may reorder or duplicate a little, but a stroke that draws a point twice is
    /// invisible.
    /// </summary>
    public Stroke Appending(IEnumerable<CGPoint> more, DateTimeOffset? at = null) =>
        this with
        {
            Points = new[] { Points, more }.SelectMany(x => x).ToList(),
            SettledAt = at ?? TimeProvider.System.GetUtcNow(),
        };

    /// <summary>
    /// A new stroke marked complete, its settle time pushed to <paramref name="at"/> or now
    /// so the fade starts when the drag ends rather than when it began.
    /// </summary>
    public Stroke Completed(DateTimeOffset? at = null) =>
        this with
        {
            IsComplete = true,
            SettledAt = at ?? TimeProvider.System.GetUtcNow(),
        };

    // Compares all fields, with Points compared element-wise rather than by list reference.
    public bool Equals(Stroke? other)
    {
        if (other is null) return false;

        // Any field change, including a point added by Appending, makes two strokes unequal. Equal
        // strokes always have equal point counts, so hashing Points.Count stays consistent with
        // this.
        return Id == other.Id
               && ShareId == other.ShareId
               && AuthorIdentity == other.AuthorIdentity
               && WidthFactor == other.WidthFactor
               && Color == other.Color
               && Points.SequenceEqual(other.Points)
               && IsComplete == other.IsComplete
               && SettledAt == other.SettledAt;
    }

    // Hashes the identity fields and the point count.
    public override int GetHashCode() => HashCode.Combine(Id, ShareId, AuthorIdentity, Points.Count);
}
