using System.Globalization;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// A colour in the shell's language: decided once, where it shines, with the twin carried
/// beneath it so the page can follow the scheme its owner wears without recounting itself —
/// the counterpart of `Colored` in the Swift chrome
/// (Taltenor.app/Taltenor/Design/Color.swift), and the type the whole design system speaks, the
/// menu-presentation surfaces (swatches among them) included. Only a Light value travels with
/// Dark here: the shell's surfaces are Light and Dark and nothing measured calls for another
/// scheme.
///
/// <b>Present, don't dress.</b> A bare colour names a value that holds the page wherever it
/// shines — a brand accent, brand chrome — and is what <see cref="FromHex"/> and every single-
/// value call site mean. When the two readings genuinely diverge, present <em>both</em> shades
/// and let <see cref="For"/> decide, rather than dressing one colour in alpha and hoping it
/// answers.
/// </summary>
/// <param name="Hex">
/// Uppercase, without the `#` — the shell's existing serialization form: the negotiation wire
/// and the slot-driven styling in `Taltenor.UI/Shared/TaltenorVisuals.cs` both spell colours that
/// way.
/// </param>
/// <param name="Alpha">
/// Separate from <paramref name="Red"/>/<paramref name="Green"/>/<paramref name="Blue"/> by
/// design: opacity sits outside contrast. The swatches' wells are the follower —
/// <see cref="Opacity(double)"/>, not a fresh value at each call.
/// </param>
public readonly partial record struct TaltenorColor(
    double Red,
    double Green,
    double Blue,
    string Hex,
    double Alpha = 1.0,
    TaltenorColor.Components? Light = null
)
{
    /// <summary>
    /// The <b>dress</b> constructor: the Dark shade with <paramref name="light"/> as its
    /// twin, where the page shows the colour as it is — <see cref="LightValue"/> and
    /// <see cref="DarkValue"/> are the views of it, <see cref="For"/> names which one shows
    /// in a moment.
    /// </summary>
    public TaltenorColor(TaltenorColor dark, TaltenorColor light) : this(
        dark.Red,
        dark.Green,
        dark.Blue,
        dark.Hex,
        dark.Alpha,
        new Components(light.Red, light.Green, light.Blue, light.Hex, light.Alpha))
    {
    }

    /// <summary>
    /// Through everything the shell draws: RGB in one space
    /// (Taltenor.app/Taltenor/Design/Color.swift).
    /// </summary>
    public static TaltenorColorSpace Space { get; } = TaltenorColorSpace.Srgb;

    /// <summary>
    /// A copy at <paramref name="value"/> in place of the alpha — of every twin, where there
    /// is one (Taltenor.app/Taltenor/Design/Palette.swift).
    /// </summary>
    /// <remarks>
    /// The wells' follower and single-stop pairs' partner (the palette swatches) — and alpha
    /// travels across the two-argument <see cref="Opacity(double,double)"/> too, the level the
    /// band wants per reading.
    /// </remarks>
    public TaltenorColor Opacity(double value)
    {
        // Opacity multiplies rather than sets: alpha 0.5 with Opacity(0.5) becomes 0.25. The twin,
        // where there is one, is scaled by the same factor in the next step.
        var copy = this with { Alpha = Alpha * value };
        return copy with { Light = Light is { } light ? light with { Alpha = light.Alpha * value } : null };
    }

    /// <summary>
    /// The Light reading — Dark where the colour has no twin, since light leans on dark and
    /// never the reverse.
    /// </summary>
    public TaltenorColor LightValue => Light is { } light
        ? new TaltenorColor(light.Red, light.Green, light.Blue, light.Hex, light.Alpha)
        : this;

    /// <summary>
    /// Whether the colour reads differently in the Light scheme — it carries a twin — so what
    /// is painted with it must follow the theme.
    /// </summary>
    public bool FollowsTheme => Light is not null;

    /// <summary>
    /// The Dark reading: every component its own holding, with the twin dropped.
    /// </summary>
    public TaltenorColor DarkValue => Light is null ? this : this with { Light = null };

    /// <summary>
    /// The reading for a switch's state — which of the two halves of a scheme has the floor
    /// right now.
    /// </summary>
    /// <remarks>
    /// An undressed colour travels into the light reading as itself, Dark
    /// (<see cref="LightValue"/>), and each reading's comparisons are checked against that
    /// reading alone.
    /// </remarks>
    public TaltenorColor For(bool light)
    {
        // For a colour with no twin, both branches return the same colour.
        return light ? LightValue : DarkValue;
    }

    /// <summary>
    /// <paramref name="twin"/> swinging beneath <c>this</c> as its Light reading, read out by
    /// the Light branch of <see cref="For"/> — the dress, Dark's shade holding the room while
    /// Light shows its twin.
    /// </summary>
    public TaltenorColor OnLight(TaltenorColor twin)
    {
        // This colour's Dark reading is kept. The twin's own Light shade is used if it has one,
        // otherwise the twin itself, and any twin this colour already had is replaced.
        return new TaltenorColor(DarkValue, twin.LightValue);
    }

    /// <summary>
    /// Opacity <paramref name="dark"/> on <c>this</c>'s Dark reading, <paramref name="light"/> on
    /// its Light reading, returned as a dressed pair. A colour with no twin gets its Dark value as
    /// the Light reading first — <see cref="LightValue"/>'s fallback.
    /// </summary>
    public TaltenorColor Opacity(double dark, double light)
    {
        var darkValue = DarkValue;
        var lightValue = LightValue;
        // Each factor multiplies the alpha already on its reading: alpha 1 with Opacity(0.6, 0.3)
        // gives 0.6 dark and 0.3 light. The result always carries a twin, so FollowsTheme becomes
        // true even for a colour that had none.
        return new TaltenorColor(darkValue with { Alpha = darkValue.Alpha * dark }, lightValue with { Alpha = lightValue.Alpha * light });
    }

    /// <summary>
    /// <c>this</c> settled at <paramref name="value"/> as its alpha — its Dark value and, where
    /// there is a twin, its Light value — unlike the multiplying <see cref="Opacity(double)"/>.
    /// </summary>
    public TaltenorColor WithAlpha(double value)
    {
        // Sets rather than multiplies: alpha 0.5 with WithAlpha(0.8) becomes 0.8. DarkValue drops
        // the twin first so it can be rebuilt below.
        TaltenorColor result = DarkValue with { Alpha = value };

        // A colour with no twin comes back with none, unlike Opacity(dark, light).
        return Light is null ? result : new TaltenorColor(result, LightValue with { Alpha = value });
    }

    /// <summary>
    /// 8-bit components in the shell's one space (see <see cref="TaltenorColorSpace"/> in
    /// DesignSystem.cs).
    /// </summary>
    public (byte Red, byte Green, byte Blue, byte Alpha) ToRgba8()
    {
        return (Byte(Red), Byte(Green), Byte(Blue), Byte(Alpha));
    }

    private static byte Byte(double unit)
    {
        // Clamping after rounding makes out-of-range components saturate rather than wrap in the
        // byte cast: 1.2 gives 306 and stores 255. Away-from-zero rounding turns an alpha of 0.5
        // (127.5) into 128.
        return (byte)Math.Clamp(Math.Round(unit * 255.0, MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>
    /// Hex with or without the `#` → a colour with no twin; an unparsable hex reads as black.
    /// </summary>
    public static TaltenorColor FromHex(string hex)
    {
        // Only one leading '#' is stripped, so "FF8800" and "#FF8800" read the same. Hex keeps the
        // stripped text in upper case even when parsing fails and the components are zero.
        string normalized = hex.StartsWith('#') ? hex[1..] : hex;
        // AllowHexSpecifier takes bare hex digits only, with no "0x". Empty text, or more than 8
        // digits overflowing uint, fails and reads as 0.
        uint v = uint.TryParse(normalized, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint n) ? n : 0;
        // Only the low 24 bits are read. 0xFF8800 gives 255/255, 136/255, 0. An 8-digit "FF8800CC"
        // takes its channels from 88, 00 and CC, and alpha stays 1.
        return new TaltenorColor(
            (v >> 16 & 0xFF) / 255.0,
            (v >> 8 & 0xFF) / 255.0,
            (v & 0xFF) / 255.0,
            normalized.ToUpperInvariant());
    }

    /// <summary>
    /// The Light reading's own distinct twin.
    /// </summary>
    public readonly record struct Components(double Red, double Green, double Blue, string Hex, double Alpha = 1.0);
}
