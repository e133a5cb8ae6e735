// PresenceService.cs — the WebSocket seam the presence connection runs on.

namespace Taltenor.Core.Presence;

/// <summary>
/// The platform WebSocket the presence connection sends and receives text
/// frames on.
/// </summary>
public interface IPresenceWebSocket
{
    Task ConnectAsync(Uri url, CancellationToken cancellationToken);

    /// <summary>
    /// Returns without waiting; a failed send is reported through onError, not thrown to the
    /// caller.
    /// </summary>
    void Send(string text, Action<Exception> onError);

    Task<PresenceSocketMessage> ReceiveAsync(CancellationToken cancellationToken);

    /// <summary>The close code the socket ended with.</summary>
    int CloseCode { get; }

    void Cancel(int closeCode);
}
