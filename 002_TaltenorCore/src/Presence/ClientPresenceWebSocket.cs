/*
 * Wraps one platform WebSocket for presence traffic. Sends are queued one at a time behind a gate,
 * receives gather fragments into whole messages, and Cancel closes and disposes the socket. A
 * lifetime token shared by connect, send and receive is cancelled on close, so pending work ends
 * once Cancel runs.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.WebSockets;

namespace Taltenor.Core.Presence;


/// <summary>The production implementation of <see cref="IPresenceWebSocket"/>, over the platform's WebSocket.</summary>
public sealed class ClientPresenceWebSocket : IPresenceWebSocket
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();

    public async Task ConnectAsync(Uri url, CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        await _socket.ConnectAsync(url, linked.Token);
    }


    public void Send(string text, Action<Exception> onError)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // The send is not awaited; failures, including cancellation after Cancel, reach the caller
        // only through onError.
        _ = SendQueuedAsync(bytes, onError);
    }


    private async Task SendQueuedAsync(byte[] bytes, Action<Exception> onError)
    {
        try
        {
            // The gate lets one send through at a time, since the platform socket does not accept
            // overlapping sends.
            await _sendGate.WaitAsync(_lifetime.Token);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _lifetime.Token);
            }
            finally
            {
                _sendGate.Release();
            }
        }
        catch (Exception error)
        {
            onError(error);
        }
    }


    // A message can arrive in several fragments, so this accumulates them until it ends.
    public async Task<PresenceSocketMessage> ReceiveAsync(CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream message = new();
        WebSocketReceiveResult result;
        do
        {
            // The socket call is tied to the lifetime token, while the caller's token only stops
            // this await through WaitAsync and leaves the underlying receive running.
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _lifetime.Token).WaitAsync(cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the receive with an exception rather than a message;
                // CloseCode then reports the server's status.
                throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "The server closed the socket.");
            }


            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        byte[] data = message.ToArray();
        return result.MessageType == WebSocketMessageType.Text
            ? new PresenceSocketMessage(Encoding.UTF8.GetString(data), null)
            : new PresenceSocketMessage(null, data);
    }


    public int CloseCode
    {
        get
        {
            // 0 stands for no close status received yet.
            return _socket.CloseStatus is WebSocketCloseStatus status ? (int)status : 0;
        }
    }


    public void Cancel(int closeCode)
    {
        _ = CloseAndDisposeAsync(closeCode);
    }


    private async Task CloseAndDisposeAsync(int closeCode)
    {
        try
        {
            // A close frame goes out only while the socket can still send, and the close waits at
            // most two seconds.
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
                await _socket.CloseOutputAsync((WebSocketCloseStatus)closeCode, null, timeout.Token);
            }
        }
        catch (Exception)
        {
            // A close that fails still ends in the socket being disposed.
        }
        finally
        {
            _lifetime.Cancel();
            _socket.Dispose();
        }
    }


}
