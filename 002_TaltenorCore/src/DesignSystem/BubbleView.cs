/*
 * Works out how a participant bubble is drawn and described from a BubbleState. Badges and
 * StatusChips pick which discs and chips appear and in what colours, and the frame methods place
 * them around the square of side Size. AccessibilityFrame unions the aura-grown square with every
 * badge, chip, hand chip and optional label, so the accessible area covers everything drawn
 * outside the circle. All members are static and stateless, and a bare state yields no badges,
 * chips, hand or reaction. ListFormat builds the room-mate list for the spoken description.
 */
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.DesignSystem;

public static class BubbleViewLayout
{
    public static readonly TaltenorColor MicrophoneRed = OKLCH.Color(0.65, 0.20, 28);
    public static readonly TaltenorColor Amber = OKLCH.Color(0.72, 0.17, 70);
    public static readonly TaltenorColor RoomCyan = OKLCH.Color(0.55, 0.13, 200);
    public static readonly TaltenorColor LostRed = OKLCH.Color(0.55, 0.21, 28);
    public static readonly TaltenorColor AmberInk = OKLCH.Color(0.18, 0.03, 70);
    public static readonly TaltenorColor HandChip = OKLCH.Color(0.78, 0.16, 70);

    /// <summary>
    /// Ink for every badge glyph, and for the screen-share and lost-connection chips.
    /// </summary>
    private static readonly TaltenorColor White = new(1, 1, 1, "#FFFFFF", 1);

    public const double BadgeRing = 2;
    public const double StatusRowSpacing = 4;
    public const double StatusRowOffset = -2;
    public const double HandChipOffset = 2;
    public const double HandChipPaddingX = 7;
    public const double HandChipPaddingY = 3;
    public const double TransientLabelPaddingX = 10;
    public const double TransientLabelPaddingY = 4;
    public const double TransientLabelOffset = 8;

    /// The constant "artwork on white" tile.
    public static TaltenorColor Stage => Web.SurfaceDeep.OnLight(Tokens.Colors.White);

    /// The fill behind centre-stage callout labels.
    public static TaltenorColor TransientLabelFill =>
        Web.SurfaceDeep.OnLight(Tokens.Light.Elevated).Opacity(0.85);

    public static TaltenorColor TransientLabelInk =>
        Tokens.Colors.White.OnLight(Tokens.Light.Text.Primary);

    /// The share-of-screen tint: a chromatic version of the bubble's own hue.
    public static TaltenorColor ShareColour(double hue) => OKLCH.Color(0.62, 0.18, hue);

    /// <summary>
    /// Rows of (font size, width, height) in rising font order; HandTextSize interpolates between
    /// neighbouring rows.
    /// </summary>
    private static readonly (double, double, double)[] HandText =
    {
        (18.72, 23.90, 22),
        (30.42, 33.65, 35),
        (39.60, 44.90, 46),
    };

    public static CGSize HandTextSize(double font)
    {
        // Fonts up to the middle row use rows 0 and 1, larger ones rows 1 and 2, so sizes outside
        // the table extrapolate along the end segment. For font 25: index 0, fraction (25 − 18.72)
        // / 11.70 ≈ 0.537, size ≈ 29.13 × 28.98.
        var index = font <= HandText[1].Item1 ? 0 : 1;
        var (fontA, widthA, heightA) = HandText[index];
        var (fontB, widthB, heightB) = HandText[index + 1];
        var fraction = (font - fontA) / (fontB - fontA);
        return new CGSize(
            widthA + (widthB - widthA) * fraction,
            heightA + (heightB - heightA) * fraction
        );
    }

    /// <summary>
    /// A null RoomMates means not in a room, while an empty list still counts as in one.
    /// </summary>
    public static bool IsInRoom(BubbleState state)
        => state.RoomMates is not null && !state.IsScreenTile;

    public static bool ShowsMutedForAll(BubbleState state)
        => !state.IsScreenTile && MutedForAll.ShowsBadge(state.IsMutedForAll, state.IsMuted);

    /// Every badge the bubble draws, in draw order.
    public static IReadOnlyList<BubbleBadge> Badges(BubbleState state)
    {
        if (state.IsBare) return [];
        var size = state.Size;
        var g = new BubbleGeometry(size, state.Hue);
        // Corner badges sit d/2 inside the inset; with size 100, inset 4 and d 20, the (size,
        // size) corner centre is (86, 86).
        var d = g.MuteBadgeSize;
        var inset = g.MuteBadgeInset;
        // List order is draw order, so later badges paint over earlier ones.
        var badges = new List<BubbleBadge>();

        if (state.IsScreenTile)
            badges.Add(new BubbleBadge(
                BubbleBadgeKind.Screen,
                TaltenorIcon.ShareScreen,
                new CGPoint(size - inset - d / 2, size - inset - d / 2),
                d,
                ShareColour(state.Hue),
                White
            ));

        // Screen tiles already use this corner for the screen badge, so mic-off is added only for
        // other tiles and the two never stack.
        if (state.IsMuted && !state.IsScreenTile)
            badges.Add(new BubbleBadge(
                BubbleBadgeKind.MicrophoneOff,
                TaltenorIcon.MicOff,
                new CGPoint(size - inset - d / 2, size - inset - d / 2),
                d,
                MicrophoneRed,
                White
            ));

        var bottomLeftCenter = new CGPoint(inset + d / 2, size - inset - d / 2);
        var isInRoom = IsInRoom(state);
        var showsMutedForAll = ShowsMutedForAll(state);

        // One volume badge covers both kinds of mute: red when muted for all, amber for a local
        // mute alone. In a room it moves to the stepped centre because the room badge takes the
        // corner.
        if ((showsMutedForAll || state.IsLocallyMuted) && !state.IsScreenTile)
            badges.Add(new BubbleBadge(
                BubbleBadgeKind.Muted,
                TaltenorIcon.VolumeOff,
                isInRoom ? g.MutedForYouSteppedCenter : bottomLeftCenter,
                d,
                showsMutedForAll ? MicrophoneRed : Amber,
                White
            ));

        if (isInRoom)
            badges.Add(new BubbleBadge(
                BubbleBadgeKind.Room,
                TaltenorIcon.Door,
                bottomLeftCenter,
                d,
                RoomCyan,
                White
            ));

        return badges;
    }

    // Round to device pixels.
    private struct PixelScale { public double scale; }

    private static double Snap(double points, ref PixelScale pixelScale)
        => Math.Round(points * pixelScale.scale, MidpointRounding.AwayFromZero) / pixelScale.scale;

    /// <summary>
    /// Snaps the left/top and right/bottom edges separately and derives the size from them. At
    /// scale 2, x 1.3 → 1.5 and right edge 11.4 → 11.5, so width 10.1 becomes 10.
    /// </summary>
    public static CGRect PixelAligned(CGRect rect, double scale = 2)
    {
        var pixelScale = new PixelScale { scale = scale };
        var x = Snap(rect.X, ref pixelScale);
        var y = Snap(rect.Y, ref pixelScale);
        return new CGRect(
            X: x,
            Y: y,
            Width: Snap(rect.X + rect.Width, ref pixelScale) - x,
            Height: Snap(rect.Y + rect.Height, ref pixelScale) - y
        );
    }

    public static CGRect BadgeDisc(BubbleBadge badge)
        => PixelAligned(new CGRect(
            badge.Center.X - badge.Diameter / 2,
            badge.Center.Y - badge.Diameter / 2,
            badge.Diameter,
            badge.Diameter
        ));

    /// <summary>
    /// The glyph is a centred square of 60% of the disc; a 20-point disc gets a 12-point glyph box.
    /// </summary>
    public static CGRect BadgeGlyph(BubbleBadge badge)
    {
        var box = badge.Diameter * 0.6;
        return PixelAligned(new CGRect(
            badge.Center.X - box / 2,
            badge.Center.Y - box / 2,
            box,
            box
        ));
    }

    public static CGRect StatusChipGlyph(BubbleStatusChip chip, CGRect frame)
        => PixelAligned(new CGRect(
            frame.X + (frame.Width - chip.IconSize) / 2,
            frame.Y + (frame.Height - chip.IconSize) / 2,
            chip.IconSize,
            chip.IconSize
        ));

    /// <summary>
    /// Screen sharing comes first and the connection chip second, which fixes their left-to-right
    /// order in StatusChipFrames.
    /// </summary>
    public static IReadOnlyList<BubbleStatusChip> StatusChips(BubbleState state)
    {
        if (state.IsBare) return [];
        var size = new BubbleGeometry(state.Size, state.Hue).StatusChipIconSize;
        var chips = new List<BubbleStatusChip>();
        if (state.IsScreenSharing)
            chips.Add(new BubbleStatusChip(TaltenorIcon.ShareScreen, size,
                ShareColour(state.Hue), White));
        if (CallConnectionQualities.IsWorthShowing(state.ConnectionQuality))
        {
            // A lost connection gets LostRed with white ink; any other quality worth showing gets
            // Amber with AmberInk.
            var lost = state.ConnectionQuality == CallConnectionQuality.Lost;
            chips.Add(new BubbleStatusChip(
                CallConnectionQualities.Icon(state.ConnectionQuality), size,
                lost ? LostRed : Amber,
                lost ? White : AmberInk
            ));
        }
        return chips;
    }

    public static bool ShowsHand(BubbleState state)
        => !state.IsBare && state.IsHandRaised && !state.IsScreenTile;

    public static bool ShowsReaction(BubbleState state)
        => !state.IsBare && state.Reaction is not null && !state.IsScreenTile;

    /// <summary>
    /// Pads the measured text by 7 on each side horizontally and 3 vertically. The chip then
    /// overhangs the bubble's right edge by 2 and its top by 2: size 100 with text 29 × 29 gives a
    /// 43 × 35 chip at (59, −2).
    /// </summary>
    public static CGRect HandChipFrame(BubbleState state)
    {
        var text = HandTextSize(new BubbleGeometry(state.Size, state.Hue).HandChipFontSize);
        var width = text.Width + 2 * 7;
        var height = text.Height + 2 * 3;
        return new CGRect(state.Size - width + 2, -2, width, height);
    }

    /// <summary>
    /// Chips run rightwards from x = −2 with 4 points between them; two 20-wide chips land at x −2
    /// and 22.
    /// </summary>
    public static IReadOnlyList<CGRect> StatusChipFrames(BubbleState state)
    {
        var frames = new List<CGRect>();
        var x = -2.0;
        foreach (var chip in StatusChips(state))
        {
            var size = chip.Size;
            frames.Add(new CGRect(x, -2, size.Width, size.Height));
            x += size.Width + 4;
        }
        return frames;
    }

    public static CGRect TransientLabelFrame(double size, double textWidth, double lineHeight)
    {
        var width = textWidth + 2 * 10;
        var height = lineHeight + 2 * 4;
        return new CGRect((size - width) / 2, size + 8 - height, width, height);
    }

    /// <summary>
    /// Grows the bubble square by the aura inset on every side. It then unions each badge disc,
    /// widened by 2 on all sides, along with the chip frames, the hand chip when shown, and any
    /// label.
    /// </summary>
    public static CGRect AccessibilityFrame(
        BubbleState state,
        double pulse,
        CGRect? label = null
    )
    {
        var aura = new BubbleGeometry(state.Size, state.Hue)
        {
            IsHighlighted = state.IsHighlighted,
            IsSpeaking = state.IsSpeaking,
            Pulse = pulse,
        }.AuraInset;
        var frame = new CGRect(-aura, -aura, state.Size + 2 * aura, state.Size + 2 * aura);
        foreach (var badge in Badges(state))
        {
            const double pad = 2;
            var diameter = badge.Diameter + 2 * pad;
            frame = Union(frame, new CGRect(
                badge.Center.X - diameter / 2,
                badge.Center.Y - diameter / 2,
                diameter,
                diameter
            ));
        }
        foreach (var chip in StatusChipFrames(state))
            frame = Union(frame, chip);
        if (ShowsHand(state))
            frame = Union(frame, HandChipFrame(state));
        if (label is { } l) frame = Union(frame, l);
        return frame;
    }

    private static CGRect Union(CGRect a, CGRect b)
    {
        var minX = Math.Min(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxX = Math.Max(a.X + a.Width, b.X + b.Width);
        var maxY = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new CGRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Comma-joins the name with each active state. Muted-for-all replaces muted-for-you rather
    /// than joining it. Room mates are listed only when there are any, otherwise the plain in-room
    /// phrase is used.
    /// </summary>
    public static string AccessibilityDescription(
        BubbleState state,
        Localization l
    )
    {
        var parts = new List<string> { state.DisplayName };
        if (state.IsSpeaking) parts.Add(l["room.bubbles.speaking"]);
        if (state.IsMuted) parts.Add(l["room.bubbles.microphoneOff"]);
        if (ShowsMutedForAll(state)) parts.Add(l["room.bubbles.mutedForAll"]);
        else if (state.IsLocallyMuted) parts.Add(l["room.bubbles.mutedForYou"]);
        if (IsInRoom(state))
        {
            var mates = state.RoomMates;
            if (mates is not null)
                parts.Add(mates.Count == 0
                    ? l["room.bubbles.inRoom"]
                    : l.Format("room.bubbles.inRoomWith", ListFormat.Join(
                        mates,
                        l.FormattingCulture
                    )));
        }
        if (state.IsScreenSharing) parts.Add(l["room.bubbles.sharingScreen"]);
        if (state.IsHandRaised) parts.Add(l["room.bubbles.handRaised"]);
        if (state.Reaction is { } reaction)
            parts.Add(l.Format("room.bubbles.reacted", reaction));
        if (CallConnectionQualities.IsWorthShowing(state.ConnectionQuality))
            parts.Add(CallConnectionQualities.Label(
                state.ConnectionQuality,
                l,
                state.DisplayName,
                state.IsHighlighted
            ));

        return string.Join(", ", parts);
    }

    /// <summary>
    /// Trims only spaces and tabs, then takes the whole first text element so that combining marks
    /// or multi-unit characters stay intact. An all-blank name gives "".
    /// </summary>
    public static string Monogram(string displayName)
    {
        var name = displayName.Trim(' ', '\t');
        if (name.Length == 0) return "";
        var cluster = System.Globalization.StringInfo.GetNextTextElementLength(name);
        return name[..cluster].ToUpper(System.Globalization.CultureInfo.CurrentCulture);
    }
}

public static class ListFormat
{
    /// <summary>
    /// Only the last item gets the conjunction. ["Ana", "Ben", "Cy"] gives "Ana, Ben, and Cy" in
    /// English and "Ana, Ben und Cy" in German, and unlisted languages fall back to "and".
    /// </summary>
    public static string Join(IReadOnlyList<string> items, System.Globalization.CultureInfo culture)
    {
        if (items.Count == 0) return "";
        if (items.Count == 1) return items[0];
        var language = culture.TwoLetterISOLanguageName;
        var head = string.Join(", ", items.Take(items.Count - 1));
        var tail = items[^1];
        var word = language switch
        {
            "de" => "und",
            "ru" => "и",
            "es" => SpanishAnd(tail),
            "it" => "e",
            "fr" => "et",
            _ => "and",
        };
        // The serial comma appears only with the English fallback and three or more items.
        var comma = word == "and" && items.Count > 2 ? "," : "";
        return $"{head}{comma} {word} {tail}";
    }

    /// <summary>
    /// Uses "e" before a word starting with i, í, or hi/hí not followed by a plain vowel, so "Inés"
    /// gets "e" but "hielo" keeps "y".
    /// </summary>
    private static string SpanishAnd(string next)
    {
        var lowered = next.TrimStart().ToLowerInvariant();
        if (lowered.StartsWith('i') || lowered.StartsWith('\u00ed')) return "e";
        if (
            lowered.StartsWith("hi", StringComparison.Ordinal)
            || lowered.StartsWith("h\u00ed", StringComparison.Ordinal)
        )
            return lowered.Length > 2 && "aeiou".Contains(lowered[2], StringComparison.Ordinal)
                ? "y"
                : "e";
        return "y";
    }
}
