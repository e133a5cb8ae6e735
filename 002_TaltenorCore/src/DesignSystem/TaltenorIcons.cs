/*
 * Builds icon pictures as path strings, assembled on every call. Paths picks a stroke half and a
 * fill half for the icon. Both halves are put together from primitive helpers that emit only M, L,
 * C and Z commands: J joins the pieces, and N and Pt format every coordinate. Arcs and circles
 * come out as cubic curves. Shapes that several icons share are built once into static fields, and
 * these are set before any of them is read, so the switch never sees them unset. Name works apart
 * from all of this and only reformats the icon's raw name.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The pictures of <see cref="TaltenorIcon"/>: path data on the 24-point canvas of
/// <see cref="IconGeometry"/>, in the absolute M, L, C and Z it reads. The stroked half is drawn
/// with <see cref="IconGeometry.StrokeWidth"/>; the filled half holds dots and solid marks.
/// </summary>
public static partial class TaltenorIcons
{
    /// <summary>The icon's stroked and filled paths.</summary>
    public static IconSource Source(TaltenorIcon icon)
    {
        // An icon value with no arm in the switch throws ArgumentOutOfRangeException here.
        var (stroke, fill) = Paths(icon);
        return new IconSource(stroke, fill, false);
    }

    /// <summary>The icon's name as automation ids carry it, in kebab case: <c>chevron-down</c>. An icon
    /// the app reads under another name keeps the name it was first declared under.</summary>
    public static string Name(TaltenorIcon icon) =>
        WordStart().Replace(icon.RawValue(), "-$1").ToLowerInvariant();

    /// <summary>
    /// The pattern matches an uppercase letter only when a lowercase letter or digit comes right
    /// before it, and Name puts a hyphen in front of each match before lowercasing. So ChevronDown
    /// becomes Chevron-Down and then chevron-down, and UserX becomes user-x. The first letter has
    /// nothing before it, so no leading hyphen appears. A capital that follows another capital gets
    /// no hyphen.
    /// </summary>
    [GeneratedRegex("(?<=[a-z0-9])([A-Z])")]
    private static partial Regex WordStart();

    /// <summary>
    /// Each arm gives (stroke, fill) on the 24-point canvas, and an icon with only one half passes
    /// an empty string for the other. The off variants lay Slash over the base shape as one more
    /// subpath rather than cutting the shape. Record and RecordOff fill the inner circle and stroke
    /// the outer one.
    /// </summary>
    private static (string Stroke, string Fill) Paths(TaltenorIcon icon) => icon switch
    {
        TaltenorIcon.Mic => (MicShape, ""),
        TaltenorIcon.MicOff => (J(MicShape, Slash), ""),
        TaltenorIcon.Camera => (CameraShape, ""),
        TaltenorIcon.CameraOff => (J(CameraShape, Slash), ""),
        TaltenorIcon.Chat => (J(RRect(3, 3, 18, 14, 3), Line(8, 17, 8, 21, 13, 17)), ""),
        TaltenorIcon.People => (J(Circle(9, 8, 4), Arc(9, 22, 7, 180, 360), Circle(17, 7, 3), Arc(18, 21, 5, 250, 360)), ""),
        TaltenorIcon.RaiseHand => (J(RRect(6, 9, 12, 12, 4), Line(8, 9, 8, 4), Line(11, 9, 11, 3), Line(14, 9, 14, 3.5), Line(17, 9, 17, 5)), ""),
        TaltenorIcon.ShareScreen => (J(MonitorShape, Line(12, 13, 12, 7), Line(9, 10, 12, 7, 15, 10)), ""),
        TaltenorIcon.HangUp => (J(Arc(12, 20, 9, 205, 335), Line(3.8, 16.2, 4, 19.5, 8, 19.5, 8.5, 16), Line(20.2, 16.2, 20, 19.5, 16, 19.5, 15.5, 16)), ""),
        TaltenorIcon.Calendar => (CalendarShape, ""),
        TaltenorIcon.CalendarDays => (CalendarShape, J(Dot(8, 14), Dot(12, 14), Dot(16, 14), Dot(8, 18), Dot(12, 18))),
        TaltenorIcon.CalendarOff => (J(CalendarShape, Slash), ""),
        TaltenorIcon.CalendarPlus => (J(CalendarShape, Line(12, 13, 12, 19), Line(9, 16, 15, 16)), ""),
        TaltenorIcon.Events => (J(CalendarShape, Line(9, 15, 11, 17, 15, 13)), ""),
        TaltenorIcon.Copy => (J(RRect(8, 8, 13, 13, 2), Line(5, 16, 3, 16, 3, 3, 16, 3, 16, 5)), ""),
        TaltenorIcon.Send => (J(Shape(22, 2, 15, 22, 11, 13, 2, 9), Line(22, 2, 11, 13)), ""),
        TaltenorIcon.ArrowRight => (J(Line(5, 12, 19, 12), Line(12, 5, 19, 12, 12, 19)), ""),
        TaltenorIcon.ArrowLeft => (J(Line(19, 12, 5, 12), Line(12, 5, 5, 12, 12, 19)), ""),
        TaltenorIcon.ArrowUp => (J(Line(12, 19, 12, 5), Line(5, 12, 12, 5, 19, 12)), ""),
        TaltenorIcon.ArrowDown => (J(Line(12, 5, 12, 19), Line(5, 12, 12, 19, 19, 12)), ""),
        TaltenorIcon.ArrowUpRight => (J(Line(7, 17, 17, 7), Line(7, 7, 17, 7, 17, 17)), ""),
        TaltenorIcon.Fullscreen => (J(Line(3, 8, 3, 3, 8, 3), Line(16, 3, 21, 3, 21, 8), Line(21, 16, 21, 21, 16, 21), Line(8, 21, 3, 21, 3, 16)), ""),
        TaltenorIcon.Record => (Circle(12, 12, 9), Circle(12, 12, 5)),
        TaltenorIcon.RecordOff => (J(Circle(12, 12, 9), Slash), Circle(12, 12, 5)),
        TaltenorIcon.More => ("", J(Dot(5, 12, 1.5), Dot(12, 12, 1.5), Dot(19, 12, 1.5))),
        TaltenorIcon.MoreVertical => ("", J(Dot(12, 5, 1.5), Dot(12, 12, 1.5), Dot(12, 19, 1.5))),
        TaltenorIcon.React => (J(Circle(12, 12, 10), Arc(12, 13, 4, 20, 160)), J(Dot(9, 9.5), Dot(15, 9.5))),
        TaltenorIcon.UserPlus => (J(PersonShape, Line(19, 8, 19, 14), Line(16, 11, 22, 11)), ""),
        TaltenorIcon.UserMinus => (J(PersonShape, Line(16, 11, 22, 11)), ""),
        TaltenorIcon.UserX => (J(PersonShape, Line(17, 8, 22, 13), Line(22, 8, 17, 13)), ""),
        TaltenorIcon.Volume => (J(SpeakerShape, Arc(13, 12, 3.5, -50, 50), Arc(13, 12, 7, -50, 50)), ""),
        TaltenorIcon.VolumeOff => (J(SpeakerShape, Line(16, 9, 22, 15), Line(22, 9, 16, 15)), ""),
        TaltenorIcon.Headphones => (J(Arc(12, 14, 9, 180, 360), RRect(3, 14, 4, 7, 1.5), RRect(17, 14, 4, 7, 1.5)), ""),
        TaltenorIcon.Cursor => (Shape(4, 4, 11, 20, 13, 13, 20, 11), ""),
        TaltenorIcon.PictureInPicture => (J(RRect(2, 4, 20, 16, 2), RRect(12, 12, 7, 5, 1)), ""),
        TaltenorIcon.Presentation => (J(Line(2, 3, 22, 3), Line(4, 3, 4, 15, 20, 15, 20, 3), Line(12, 15, 12, 18), Line(8, 22, 12, 18, 16, 22)), ""),
        TaltenorIcon.Waveform => (J(Line(3, 10, 3, 14), Line(7.5, 6, 7.5, 18), Line(12, 3, 12, 21), Line(16.5, 8, 16.5, 16), Line(21, 10, 21, 14)), ""),
        TaltenorIcon.SpeakerGrid => (J(RRect(3, 3, 7, 7, 1), RRect(14, 3, 7, 7, 1), RRect(3, 14, 7, 7, 1), RRect(14, 14, 7, 7, 1)), ""),
        TaltenorIcon.Monitor => (MonitorShape, ""),
        TaltenorIcon.Devices => (J(RRect(2, 4, 14, 10, 1.5), RRect(17, 8, 5, 12, 1), Line(5, 18, 13, 18), Line(9, 14, 9, 18)), ""),
        TaltenorIcon.Timer => (J(Circle(12, 13, 8), Line(10, 2, 14, 2), Line(12, 13, 15, 10)), ""),
        TaltenorIcon.Hourglass => (J(Line(6, 2, 18, 2), Line(6, 22, 18, 22), Line(7, 2, 7, 6, 17, 18, 17, 22), Line(17, 2, 17, 6, 7, 18, 7, 22)), ""),
        TaltenorIcon.Poll => (J(Line(12, 20, 12, 10), Line(18, 20, 18, 4), Line(6, 20, 6, 16)), ""),
        TaltenorIcon.Chart => (J(Line(3, 3, 3, 21, 21, 21), Line(7, 16, 11, 11, 14, 14, 20, 7)), ""),
        TaltenorIcon.Music => (J(Line(9, 18, 9, 5, 21, 3, 21, 16), Circle(6, 18, 3), Circle(18, 16, 3)), ""),
        TaltenorIcon.Play => (Shape(6, 3, 20, 12, 6, 21), ""),
        TaltenorIcon.Pause => (J(RRect(6, 4, 4, 16, 1), RRect(14, 4, 4, 16, 1)), ""),
        TaltenorIcon.Stop => ("", RRect(5, 5, 14, 14, 2)),
        TaltenorIcon.StopOutline => (RRect(5, 5, 14, 14, 2), ""),
        TaltenorIcon.SignalLow => (J(Line(4, 20, 4, 16), Line(9, 20, 9, 12)), ""),
        TaltenorIcon.SignalOff => (J(Line(4, 20, 4, 16), Line(9, 20, 9, 12), Line(14, 20, 14, 8), Line(19, 20, 19, 4), Slash), ""),
        TaltenorIcon.Eye => (J(EyeShape, Circle(12, 12, 3)), ""),
        TaltenorIcon.EyeOff => (J(EyeShape, Circle(12, 12, 3), Slash), ""),
        TaltenorIcon.Mirror => (J(Line(12, 3, 12, 21), Shape(9, 7, 3, 17, 9, 17), Shape(15, 7, 21, 17, 15, 17)), ""),
        TaltenorIcon.Zap => (Shape(13, 2, 4, 14, 11, 14, 10, 22, 20, 10, 13, 10), ""),
        TaltenorIcon.Door => (J(Line(3, 21, 21, 21), Line(6, 21, 6, 3, 18, 3, 18, 21)), Dot(14, 12)),
        TaltenorIcon.Building => (J(RRect(5, 2, 14, 20, 1), Line(9, 22, 9, 18, 15, 18, 15, 22)), J(Dot(9, 7), Dot(15, 7), Dot(9, 11), Dot(15, 11), Dot(9, 14.5), Dot(15, 14.5))),
        TaltenorIcon.Palette => (Circle(12, 12, 10), J(Dot(8, 9, 1.2), Dot(12, 7, 1.2), Dot(16, 9, 1.2), Dot(8, 14, 1.2))),
        TaltenorIcon.History => (J(Arc(12, 12, 9, 200, 520), Line(3, 5, 3.5, 9, 7.5, 8.5), Line(12, 7, 12, 12, 15, 14)), ""),
        TaltenorIcon.Notes => (J(RRect(4, 2, 16, 20, 2), Line(8, 7, 16, 7), Line(8, 11, 16, 11), Line(8, 15, 13, 15)), ""),
        TaltenorIcon.Folder => (Shape(2, 5, 9, 5, 11, 8, 22, 8, 22, 19, 2, 19), ""),
        TaltenorIcon.Briefcase => (J(RRect(2, 7, 20, 14, 2), Line(8, 7, 8, 4, 16, 4, 16, 7), Line(2, 13, 22, 13)), ""),
        TaltenorIcon.FileText => (J(Shape(6, 2, 14, 2, 20, 8, 20, 22, 6, 22), Line(14, 2, 14, 8, 20, 8), Line(9, 13, 16, 13), Line(9, 17, 16, 17)), ""),
        TaltenorIcon.Image => (J(RRect(3, 3, 18, 18, 2), Circle(9, 9, 2), Line(21, 15, 16, 10, 5, 21)), ""),
        TaltenorIcon.PhotoCamera => (J(Shape(3, 7, 7, 7, 9, 4, 15, 4, 17, 7, 21, 7, 21, 20, 3, 20), Circle(12, 13, 4)), ""),
        TaltenorIcon.Paperclip => ("M8 12 L8 17 " + Curves(11, 17, 3, 180, 0) + " L14 6 " + Curves(16, 6, 2, 180, 360) + " L18 16", ""),
        TaltenorIcon.Link => (J(RRect(2, 9, 10, 6, 3), RRect(12, 9, 10, 6, 3), Line(8, 12, 16, 12)), ""),
        TaltenorIcon.Pin => (J(Shape(9, 2, 15, 2, 15, 9, 18, 16, 6, 16, 9, 9), Line(12, 16, 12, 22)), ""),
        TaltenorIcon.Lock => (J(RRect(4, 11, 16, 11, 2), "M8 11 L8 7 " + Curves(12, 7, 4, 180, 360) + " L16 11"), ""),
        TaltenorIcon.LockOpen => (J(RRect(4, 11, 16, 11, 2), "M8 11 L8 7 " + Curves(12, 7, 4, 180, 360)), ""),
        TaltenorIcon.Shield => ("M12 22 C4 18 4 12 4 5 L12 2 L20 5 C20 12 20 18 12 22 Z", ""),
        TaltenorIcon.Settings => (J(Circle(12, 12, 3), Circle(12, 12, 7), Rays(12, 12, 7, 10, 8, 0)), ""),
        TaltenorIcon.Search => (J(Circle(11, 11, 7), Line(21, 21, 16, 16)), ""),
        TaltenorIcon.Filter => (Shape(3, 4, 21, 4, 14, 12.5, 14, 19, 10, 21, 10, 12.5), ""),
        TaltenorIcon.Sort => (J(Line(7, 4, 7, 20), Line(3, 16, 7, 20, 11, 16), Line(17, 20, 17, 4), Line(13, 8, 17, 4, 21, 8)), ""),
        TaltenorIcon.Mail => (J(RRect(2, 4, 20, 16, 2), Line(2, 7, 12, 13, 22, 7)), ""),
        TaltenorIcon.Sparkles => (Shape(12, 3, 13.5, 10.5, 21, 12, 13.5, 13.5, 12, 21, 10.5, 13.5, 3, 12, 10.5, 10.5), ""),
        TaltenorIcon.Bug => (J(RRect(8, 6, 8, 14, 4), Line(12, 20, 12, 11), Line(4, 10, 8, 11), Line(20, 10, 16, 11), Line(4, 18, 8, 16), Line(20, 18, 16, 16), Line(9, 3, 10, 6), Line(15, 3, 14, 6)), ""),
        TaltenorIcon.Star => ("", StarShape),
        TaltenorIcon.StarOutline => (StarShape, ""),
        TaltenorIcon.Checkbox => (J(RRect(3, 3, 18, 18, 2), Line(8, 12, 11, 15, 16, 9)), ""),
        TaltenorIcon.CheckboxEmpty => (RRect(3, 3, 18, 18, 2), ""),
        TaltenorIcon.Download => (J(Line(12, 3, 12, 15), Line(7, 10, 12, 15, 17, 10), Tray), ""),
        TaltenorIcon.Upload => (J(Line(12, 15, 12, 3), Line(7, 8, 12, 3, 17, 8), Tray), ""),
        TaltenorIcon.CloudUpload => (J("M7 18 C3 18 2 12 6.5 11 C7 5 16 5 17 10 C21.5 10 22 18 17 18", Line(12, 13, 12, 21), Line(9, 16, 12, 13, 15, 16)), ""),
        TaltenorIcon.Edit => (Shape(16, 3, 21, 8, 8, 21, 3, 21, 3, 16), ""),
        TaltenorIcon.Trash => (J(Line(3, 6, 21, 6), Line(5, 6, 6, 21, 18, 21, 19, 6), Line(9, 6, 9, 3, 15, 3, 15, 6), Line(10, 11, 10, 17), Line(14, 11, 14, 17)), ""),
        TaltenorIcon.Refresh => (J(Arc(12, 12, 8, -60, 240), Line(16, 1.5, 16, 5.07, 19.5, 5.07)), ""),
        TaltenorIcon.Undo => (J(Line(9, 14, 4, 9, 9, 4), "M4 9 L15 9 " + Curves(15, 14.5, 5.5, -90, 90) + " L11 20"), ""),
        TaltenorIcon.Update => (J(Circle(12, 12, 10), Line(12, 7, 12, 16), Line(8, 12, 12, 16, 16, 12)), ""),
        TaltenorIcon.ExternalLink => (J(Line(14, 3, 21, 3, 21, 10), Line(10, 14, 21, 3), Line(18, 14, 18, 21, 3, 21, 3, 6, 10, 6)), ""),
        TaltenorIcon.Plus => (J(Circle(12, 12, 10), Line(12, 8, 12, 16), Line(8, 12, 16, 12)), ""),
        TaltenorIcon.PlusPlain => (J(Line(12, 5, 12, 19), Line(5, 12, 19, 12)), ""),
        TaltenorIcon.Minus => (Line(5, 12, 19, 12), ""),
        TaltenorIcon.Check => (J(Circle(12, 12, 10), Line(8, 12, 11, 15, 16, 9)), ""),
        TaltenorIcon.CheckPlain => (Line(4, 12, 9, 17, 20, 6), ""),
        TaltenorIcon.Close => (J(Line(6, 6, 18, 18), Line(18, 6, 6, 18)), ""),
        TaltenorIcon.ThumbsUp => (J(Line(7, 10, 7, 21), Shape(7, 10, 11, 2, 13, 3, 13, 9, 19, 9, 21, 11, 19, 21, 3, 21, 3, 10)), ""),
        TaltenorIcon.ThumbsDown => (J(Line(7, 14, 7, 3), Shape(7, 14, 11, 22, 13, 21, 13, 15, 19, 15, 21, 13, 19, 3, 3, 3, 3, 14)), ""),
        TaltenorIcon.Clock => (J(Circle(12, 12, 10), Line(12, 6, 12, 12, 16, 14)), ""),
        TaltenorIcon.AlertTriangle => (J(Shape(12, 3, 22, 20, 2, 20), Line(12, 9, 12, 14)), Dot(12, 17)),
        TaltenorIcon.AlertCircle => (J(Circle(12, 12, 10), Line(12, 7, 12, 13)), Dot(12, 16.5)),
        TaltenorIcon.Info => (J(Circle(12, 12, 10), Line(12, 11, 12, 17)), Dot(12, 7.5)),
        TaltenorIcon.Loader => (Rays(12, 12, 4, 9, 8, 0), ""),
        TaltenorIcon.ChevronLeft => (Line(15, 6, 9, 12, 15, 18), ""),
        TaltenorIcon.ChevronRight => (Line(9, 6, 15, 12, 9, 18), ""),
        TaltenorIcon.ChevronUp => (Line(6, 15, 12, 9, 18, 15), ""),
        TaltenorIcon.ChevronDown => (Line(6, 9, 12, 15, 18, 9), ""),
        TaltenorIcon.ChevronsUpDown => (J(Line(7, 9, 12, 4, 17, 9), Line(7, 15, 12, 20, 17, 15)), ""),
        TaltenorIcon.Globe => (J(Circle(12, 12, 10), Line(2, 12, 22, 12), "M12 2 C16 6 16 18 12 22 C8 18 8 6 12 2 Z"), ""),
        TaltenorIcon.Menu => (J(Line(4, 6, 20, 6), Line(4, 12, 20, 12), Line(4, 18, 20, 18)), ""),
        TaltenorIcon.Sidebar => (J(RRect(3, 3, 18, 18, 2), Line(9, 3, 9, 21)), ""),
        TaltenorIcon.Sun => (J(Circle(12, 12, 4), Rays(12, 12, 7, 9.5, 8, 0)), ""),
        TaltenorIcon.Moon => ("M20 14 C18 20 8 21 5 15 C2 9 6 3 11 3 C8 8 12 16 20 14 Z", ""),
        TaltenorIcon.Language => (J(Line(4, 5, 14, 5), Line(9, 3, 9, 5), "M6 5 C7 10 10 13 14 15", "M12 5 C11 10 8 13 4 15", Line(12, 21, 16.5, 11, 21, 21), Line(13.5, 18, 19.5, 18)), ""),
        TaltenorIcon.ViewCompact => (J(RRect(3, 3, 18, 18, 2), Line(3, 12, 21, 12)), ""),
        TaltenorIcon.ViewFull => (RRect(3, 3, 18, 18, 2), ""),
        _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null),
    };

    /// <summary>
    /// A single diagonal from corner (2, 2) to corner (22, 22), shared by every icon that overlays
    /// a slash.
    /// </summary>
    private static readonly string Slash = Line(2, 2, 22, 22);
    /// <summary>
    /// An open U along the bottom, which Download and Upload both put under their arrows.
    /// </summary>
    private static readonly string Tray = Line(4, 17, 4, 21, 20, 21, 20, 17);
    /// <summary>
    /// The arc from 0 to 180 degrees starts at (19, 11), passes through the bottom point (12, 18)
    /// and ends at (5, 11). The stand line then starts at that same bottom point.
    /// </summary>
    private static readonly string MicShape = J(RRect(9, 2, 6, 12, 3), Arc(12, 11, 7, 0, 180), Line(12, 18, 12, 22), Line(8, 22, 16, 22));
    private static readonly string CameraShape = J(RRect(2, 6, 14, 12, 2), Shape(16, 10, 22, 7, 22, 17, 16, 14));
    private static readonly string MonitorShape = J(RRect(2, 3, 20, 14, 2), Line(8, 21, 16, 21), Line(12, 17, 12, 21));
    private static readonly string CalendarShape = J(RRect(3, 5, 18, 16, 2), Line(3, 10, 21, 10), Line(8, 3, 8, 7), Line(16, 3, 16, 7));
    private static readonly string PersonShape = J(Circle(9, 7, 4), Arc(9, 21, 6, 180, 360));
    private static readonly string SpeakerShape = Shape(11, 5, 6, 9, 2, 9, 2, 15, 6, 15, 11, 19);
    /// <summary>
    /// Written directly as two cubic curves, from the left tip over the top to the right tip and
    /// back underneath.
    /// </summary>
    private static readonly string EyeShape = "M2 12 C5 5 19 5 22 12 C19 19 5 19 2 12 Z";
    /// <summary>
    /// With centre y 12.5 and outer radius 10, the top point sits at y 2.5. The two lower outer
    /// points sit near y 20.59.
    /// </summary>
    private static readonly string StarShape = Star(12, 12.5, 10, 4.2);

    /// <summary>
    /// Joins pieces with single spaces, so each piece stays its own subpath that begins with its
    /// own M.
    /// </summary>
    private static string J(params string[] parts) => string.Join(' ', parts);

    /// <summary>
    /// Rounds to at most three decimals and drops trailing zeros. Invariant culture keeps the
    /// decimal point a dot. For example, 12 + 9·cos 90°, which is a hair above 12, prints as 12,
    /// and 5.0710678 prints as 5.071.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Pt(double x, double y) => N(x) + " " + N(y);

    /// <summary>An open polyline through the points, given as x, y pairs.</summary>
    private static string Line(params double[] points)
    {
        // Points must come as an even count of at least two values. With none, or with an odd
        // count, the indexing throws.
        var text = new StringBuilder("M").Append(Pt(points[0], points[1]));
        // Every pair after the first adds one L segment. For example, Line(8, 17, 8, 21, 13, 17)
        // gives M8 17 L8 21 L13 17.
        for (var i = 2; i < points.Length; i += 2)
            text.Append(" L").Append(Pt(points[i], points[i + 1]));
        return text.ToString();
    }

    /// <summary>A closed polygon through the points.</summary>
    private static string Shape(params double[] points) => Line(points) + " Z";

    /// <summary>Cubic curves along a circle's arc from angle <paramref name="from"/> to <paramref name="to"/>
    /// (degrees, clockwise on the y-down canvas), continuing from the point at <paramref name="from"/>.</summary>
    private static string Curves(double cx, double cy, double r, double from, double to)
    {
        // One cubic segment is used per started 90 degrees of sweep. The 1e-9 stops an exact
        // multiple of 90 from rounding up to an extra part, so 180 degrees gives 2 parts and the
        // 300-degree sweep of Refresh gives 4. When from equals to, parts is 0 and the result is
        // empty.
        var parts = (int)Math.Ceiling(Math.Abs(to - from) / 90 - 1e-9);
        var text = new StringBuilder();
        for (var i = 0; i < parts; i++)
        {
            // The start and end angles of segment i divide the sweep evenly. This works the same
            // when to is less than from, which runs counter-clockwise.
            var a = (from + (to - from) * i / parts) * Math.PI / 180;
            var b = (from + (to - from) * (i + 1) / parts) * Math.PI / 180;
            // The handle length 4/3·tan(θ/4)·r is the usual cubic fit to a circular arc. For a
            // 90-degree segment it is about 0.5523·r. A negative sweep makes k negative, which
            // flips the handles to match the direction.
            var k = 4.0 / 3 * Math.Tan((b - a) / 4) * r;
            // No space goes before the first curve, so the caller's own spacing holds.
            if (i > 0) text.Append(' ');
            // The first control point moves from the segment's start along the tangent (−sin a,
            // cos a) by k. The second moves back from the end by k, and the end lands on the
            // circle. No M is emitted, so the current point must already be at the angle from.
            text.Append('C').Append(Pt(cx + r * Math.Cos(a) - k * Math.Sin(a), cy + r * Math.Sin(a) + k * Math.Cos(a)))
                .Append(' ').Append(Pt(cx + r * Math.Cos(b) + k * Math.Sin(b), cy + r * Math.Sin(b) - k * Math.Cos(b)))
                .Append(' ').Append(Pt(cx + r * Math.Cos(b), cy + r * Math.Sin(b)));
        }
        return text.ToString();
    }

    /// <summary>
    /// Angles run clockwise on the y-down canvas: 0 degrees points right and 90 degrees points
    /// down. The arc moves to the start point first, then hands over to Curves.
    /// </summary>
    private static string Arc(double cx, double cy, double r, double from, double to)
    {
        var start = from * Math.PI / 180;
        return "M" + Pt(cx + r * Math.Cos(start), cy + r * Math.Sin(start)) + " " + Curves(cx, cy, r, from, to);
    }

    /// <summary>
    /// A full turn makes 4 quarter curves whose end meets the start up to rounding. Z then closes
    /// the subpath.
    /// </summary>
    private static string Circle(double cx, double cy, double r) => Arc(cx, cy, r, 0, 360) + " Z";

    /// <summary>
    /// The radius defaults to 1. Icons put their dots in the fill half.
    /// </summary>
    private static string Dot(double cx, double cy, double r = 1) => Circle(cx, cy, r);

    /// <summary>
    /// Traced clockwise from just after the top-left corner: top edge, then the corners in order
    /// from −90 to 0, 0 to 90, 90 to 180 and 180 to 270, each a single quarter curve, with the
    /// straight edges between them. The radius should be no more than half the width and half the
    /// height. Link's RRect(2, 9, 10, 6, 3) takes r at exactly half the height, which gives round
    /// ends and zero-length side edges.
    /// </summary>
    private static string RRect(double x, double y, double w, double h, double r) =>
        $"M{Pt(x + r, y)} L{Pt(x + w - r, y)} {Curves(x + w - r, y + r, r, -90, 0)} L{Pt(x + w, y + h - r)} " +
        $"{Curves(x + w - r, y + h - r, r, 0, 90)} L{Pt(x + r, y + h)} {Curves(x + r, y + h - r, r, 90, 180)} " +
        $"L{Pt(x, y + r)} {Curves(x + r, y + r, r, 180, 270)} Z";

    /// <summary>Short strokes out from a centre, from radius <paramref name="inner"/> to <paramref name="outer"/>.</summary>
    private static string Rays(double cx, double cy, double inner, double outer, int count, double startDegrees)
    {
        // The count rays are spaced 360/count degrees apart, and each is its own M…L subpath. For
        // example, Settings draws 8 rays 45 degrees apart, from radius 7 out to 10, with the first
        // pointing right.
        var rays = new string[count];
        for (var i = 0; i < count; i++)
        {
            var a = (startDegrees + 360.0 * i / count) * Math.PI / 180;
            rays[i] = Line(cx + inner * Math.Cos(a), cy + inner * Math.Sin(a), cx + outer * Math.Cos(a), cy + outer * Math.Sin(a));
        }
        return J(rays);
    }

    /// <summary>
    /// Ten vertices 36 degrees apart alternate between the outer and inner radius, and Shape closes
    /// them into one polygon.
    /// </summary>
    private static string Star(double cx, double cy, double outer, double inner)
    {
        var points = new double[20];
        for (var i = 0; i < 10; i++)
        {
            // Starting at −90 degrees makes the first vertex the top point. With i = 0 and outer
            // 10 about (12, 12.5), that vertex is (12, 2.5).
            var a = (-90 + 36.0 * i) * Math.PI / 180;
            var r = i % 2 == 0 ? outer : inner;
            points[2 * i] = cx + r * Math.Cos(a);
            points[2 * i + 1] = cy + r * Math.Sin(a);
        }
        return Shape(points);
    }
}
