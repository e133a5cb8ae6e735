using Taltenor.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;

namespace Taltenor.Core.Presence;


/// <summary>How one frame from the socket arrives: text or binary.</summary>
public sealed record PresenceSocketMessage(string Text, byte[] Data);
