/*
 * Converts preference enums to and from the strings used as stored values, and gives camera
 * filters display labels and optional colour palettes. Parsers return null for null or unknown
 * input instead of throwing. Every RawValue method except the Gender one throws on a value outside
 * its enum's listed members.
 */
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Preferences;

public static class PreferenceEnums
{
    /// <summary>
    /// Multi-word modes use hyphens, unlike the camelCase camera filter values below.
    /// </summary>
    public static string RawValue(this OutputDeviceMode mode) =>
        mode switch
        {
            OutputDeviceMode.Auto => "auto",
            OutputDeviceMode.ForceSpeakers => "force-speakers",
            OutputDeviceMode.ForceHeadset => "force-headset",
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };

    /// <summary>
    /// Each parser has its own name rather than an overload, because all of them take the same
    /// string? parameter.
    /// </summary>
    public static OutputDeviceMode? OutputDeviceModeFromRawValue(string? raw) =>
        raw switch
        {
            "auto" => OutputDeviceMode.Auto,
            "force-speakers" => OutputDeviceMode.ForceSpeakers,
            "force-headset" => OutputDeviceMode.ForceHeadset,
            _ => null,
        };

    /// <summary>
    /// Values mix lowercase and camelCase, for example "softContrast", and parsing compares them
    /// exactly, so stored strings must keep this casing.
    /// </summary>
    public static string RawValue(this CameraFilter filter) =>
        filter switch
        {
            CameraFilter.Natural => "natural",
            CameraFilter.Brighten => "brighten",
            CameraFilter.Warm => "warm",
            CameraFilter.Cool => "cool",
            CameraFilter.SoftContrast => "softContrast",
            CameraFilter.BlackAndWhite => "blackAndWhite",
            CameraFilter.LowLightBoost => "lowLightBoost",
            CameraFilter.NeonLounge => "neonLounge",
            CameraFilter.Campfire => "campfire",
            CameraFilter.Aurora => "aurora",
            CameraFilter.Sunset => "sunset",
            CameraFilter.LoFiChill => "loFiChill",
            CameraFilter.FocusDark => "focusDark",
            _ => throw new ArgumentOutOfRangeException(nameof(filter)),
        };

    /// <summary>
    /// Scans every CameraFilter value, cast to nullable so that FirstOrDefault yields null when
    /// nothing matches. For example, "warm" returns Warm, while "Warm" or null returns null. This
    /// relies on RawValue covering every defined member, since an unlisted member would throw
    /// during the scan.
    /// </summary>
    public static CameraFilter? CameraFilterFromRawValue(string? raw) =>
        Enum.GetValues<CameraFilter>().Cast<CameraFilter?>()
            .FirstOrDefault(filter => filter?.RawValue() == raw);

    public static string Label(this CameraFilter filter) =>
        filter switch
        {
            CameraFilter.Natural => "Natural",
            CameraFilter.Brighten => "Brighten",
            CameraFilter.Warm => "Warm",
            CameraFilter.Cool => "Cool",
            CameraFilter.SoftContrast => "Soft Contrast",
            CameraFilter.BlackAndWhite => "Black & White",
            CameraFilter.LowLightBoost => "Low-Light Boost",
            CameraFilter.NeonLounge => "Neon Lounge",
            CameraFilter.Campfire => "Campfire",
            CameraFilter.Aurora => "Aurora",
            CameraFilter.Sunset => "Sunset",
            CameraFilter.LoFiChill => "Lo-Fi Chill",
            CameraFilter.FocusDark => "Focus Dark",
            _ => throw new ArgumentOutOfRangeException(nameof(filter)),
        };

    /// <summary>
    /// Only the six scene filters from NeonLounge to FocusDark have palettes, and every other
    /// filter returns null rather than an empty list.
    /// </summary>
    public static IReadOnlyList<TaltenorColor>? Palette(this CameraFilter filter)
    {
        string[]? hex = filter switch
        {
            CameraFilter.NeonLounge => ["#111315", "#8B5CF6", "#22D3EE"],
            CameraFilter.Campfire => ["#2A1F1A", "#D97706", "#FB923C"],
            CameraFilter.Aurora => ["#0F172A", "#14B8A6", "#7DD3FC"],
            CameraFilter.Sunset => ["#FB923C", "#FB7185", "#A855F7"],
            CameraFilter.LoFiChill => ["#6B4F3A", "#A78B71", "#F5E6CC"],
            CameraFilter.FocusDark => ["#09090B", "#1E293B", "#38BDF8"],
            _ => null,
        };

        // Parses each hex string with TaltenorColor.FromHex in the listed order, giving three
        // colours per palette.
        return hex?.Select(TaltenorColor.FromHex).ToArray();
    }

    /// <summary>
    /// Unlike the other RawValue methods, an unlisted Gender value falls back to "male" instead of
    /// throwing, so writing never fails but such a value reads back as Male.
    /// </summary>
    public static string RawValue(this Gender gender) =>
        gender switch
        {
            Gender.Male => "male",
            Gender.Female => "female",
            _ => "male",
        };

    public static Gender? GenderFromRawValue(string? raw) =>
        raw switch
        {
            "male" => Gender.Male,
            "female" => Gender.Female,
            _ => null,
        };

    public static string RawValue(this ThemePreference theme) =>
        theme switch
        {
            ThemePreference.Automatic => "automatic",
            ThemePreference.Light => "light",
            ThemePreference.Dark => "dark",
            _ => throw new ArgumentOutOfRangeException(nameof(theme)),
        };

    /// <summary>
    /// The strings mirror the RawValue output above, so a stored theme parses back to the same
    /// ThemePreference.
    /// </summary>
    public static ThemePreference? ThemeFromRawValue(string? raw) =>
        raw switch
        {
            "automatic" => ThemePreference.Automatic,
            "light" => ThemePreference.Light,
            "dark" => ThemePreference.Dark,
            _ => null,
        };
}
