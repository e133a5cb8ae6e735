// LinkLayout.swift — the three link-viewing layouts.
// The layout set is closed; an unknown value is dropped by the tolerant
// decode, so a newer build's fourth layout cannot take down an older one.

using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Wire names come from the attributes, so renaming a member leaves the JSON unchanged.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<LinkLayout>))]
public enum LinkLayout
{
    [JsonStringEnumMemberName("single")]
    Single,

    [JsonStringEnumMemberName("gallery")]
    Gallery,

    [JsonStringEnumMemberName("compare")]
    Compare,
}
