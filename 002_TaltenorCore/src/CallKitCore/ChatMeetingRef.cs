/*
 * Holds a chat meeting's identifier and display name as an immutable record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

public sealed record ChatMeetingRef(string Id, string Name);
