using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>The viewer's choice when the roster changes: continue the
/// current session or start a new one.</summary>
[JsonConverter(typeof(WireEnumConverter<RosterChangePress>))]
public enum RosterChangePress
{
    /// <summary>
    /// Presses are spelled in lower case, while the server's outcome is spelled in upper case, so
    /// the two enums stay separate.
    /// </summary>
    [JsonStringEnumMemberName("continue")]
    Continue,

    [JsonStringEnumMemberName("new")]
    New,
}

/// <summary>The server's outcome of a roster change.</summary>
[JsonConverter(typeof(WireEnumConverter<RosterOutcome>))]
public enum RosterOutcome
{
    [JsonStringEnumMemberName("CONTINUE")]
    Continue,

    [JsonStringEnumMemberName("NEW")]
    New,
}
