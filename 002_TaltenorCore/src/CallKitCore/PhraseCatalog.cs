// PhraseCatalog.swift — the preset phrase catalog shared by the chat
// Phrases tab and the keyboard shortcuts. Unlike the
// reactions catalog this is NOT bilingual — every label is an English
// canonical constant; the two
// surfaces render it identically.
//
// Strings must stay byte-identical to the web client's phrase catalog.

using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>One preset phrase.</summary>
[JsonConverter(typeof(WireEnumConverter<Phrase>))]
public enum Phrase
{
    /// <summary>
    /// These wire strings are what the converter reads and writes. Renaming a member is harmless,
    /// but changing a string breaks matching with the web client's catalog.
    /// </summary>
    [JsonStringEnumMemberName("yes")]
    Yes,

    [JsonStringEnumMemberName("no")]
    No,

    [JsonStringEnumMemberName("hello")]
    Hello,

    [JsonStringEnumMemberName("goodbye")]
    Goodbye,

    [JsonStringEnumMemberName("good")]
    Good,

    [JsonStringEnumMemberName("bad")]
    Bad,

    /// <summary>
    /// The hyphenated form is part of the wire contract, not a naming slip.
    /// </summary>
    [JsonStringEnumMemberName("thank-you")]
    ThankYou,

    [JsonStringEnumMemberName("sorry")]
    Sorry,
}
