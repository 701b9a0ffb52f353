using System.Net.WebSockets;
using System.Text.Json;
using Fernwartung.Shared.Protocol;

namespace Fernwartung.Shared;

/// <summary>
/// WebSocket-Verbindung zum Relay. Meldet sich mit einer <see cref="HelloMessage"/> an, reicht
/// eingehende Binaer-Frames an <see cref="BinaryMessageReceived"/> weiter und meldet das Ende
/// der Viewer-Sitzung bzw. der Verbindung ueber <see cref="SessionEnded"/>.
/// </summary>
public sealed class RelayClient
{
    private readonly ClientWebSocket _socket = new();

    // A WebSocket takes one send at a time; the file transfer sends from several threads.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public event Action<byte[]>? BinaryMessageReceived;

    public event Action? SessionEnded;

    public async Task ConnectAsync(Uri relayUri, HelloMessage hello, CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(relayUri, cancellationToken);
        await SendAsync(JsonSerializer.SerializeToUtf8Bytes(hello), WebSocketMessageType.Text, cancellationToken);
    }

    public Task SendBinaryAsync(byte[] data, CancellationToken cancellationToken)
        => SendAsync(data, WebSocketMessageType.Binary, cancellationToken);

    /// <summary>
    /// Empfaengt, bis die Verbindung endet; die Ereignisse laufen auf dieser Schleife, in der
    /// Reihenfolge der Nachrichten.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                    break;
                }

                // A message may arrive in several frames; it is handed on only once it is whole.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var data = message.ToArray();
                message.SetLength(0);

                if (result.MessageType == WebSocketMessageType.Binary)
                    BinaryMessageReceived?.Invoke(data);
                else if (JsonSerializer.Deserialize<SimpleMessage>(data)?.Type == "session_ended")
                    SessionEnded?.Invoke();
            }
        }
        catch (WebSocketException)
        {
            // The relay dropped the connection without a close handshake.
        }

        SessionEnded?.Invoke();
    }

    private async Task SendAsync(byte[] data, WebSocketMessageType type, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await _socket.SendAsync(data, type, endOfMessage: true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
