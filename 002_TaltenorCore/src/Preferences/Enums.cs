// Enums.swift — the closed value sets of the preferences vocabulary.
// These are Preferences-schema vocabularies, deliberately
// separate from the CallKit casing/quality types.

using System.Text.Json.Serialization;

namespace Taltenor.Core.Preferences;

/// <summary>
/// The client's interface language (<c>ui.appLanguage</c>). Wire values are
/// fixed lowercase ASCII codes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AppLanguage>))]
public enum AppLanguage
{
    /// <summary>
    /// The wire string is what is stored. Renaming the C# member is harmless, but changing the
    /// string breaks records already saved.
    /// </summary>
    [JsonStringEnumMemberName("en")]
    En,

    [JsonStringEnumMemberName("de")]
    De,

    [JsonStringEnumMemberName("ru")]
    Ru,

    [JsonStringEnumMemberName("es")]
    Es,

    [JsonStringEnumMemberName("it")]
    It,

    [JsonStringEnumMemberName("fr")]
    Fr,
}

/// <summary>
/// The visual theme preference (<c>ui.theme</c>). iOS follows the OS setting
/// when the value is <see cref="Automatic"/>.
/// </summary>
public enum ThemePreference
{
    /// <summary>
    /// No string converter here, so by default System.Text.Json writes the member's number;
    /// reordering members changes stored values.
    /// </summary>
    Automatic,
    Light,
    Dark,
}

/// <summary>
/// Where playback audio plays (<c>media.outputMode</c>) — one of three
/// values, not a boolean.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<OutputDeviceMode>))]
public enum OutputDeviceMode
{
    [JsonStringEnumMemberName("auto")]
    Auto,

    /// <summary>
    /// The wire values are hyphenated, unlike the member names.
    /// </summary>
    [JsonStringEnumMemberName("force-speakers")]
    ForceSpeakers,

    [JsonStringEnumMemberName("force-headset")]
    ForceHeadset,
}

/// <summary>
/// The profile gender codes. These are persisted wire values and must stay
/// stable for Apple and future platform targets.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Gender>))]
public enum Gender
{
    /// <summary>
    /// Persisted codes; a new member needs a new string, never a reused one.
    /// </summary>
    [JsonStringEnumMemberName("male")]
    Male,

    [JsonStringEnumMemberName("female")]
    Female,
}
