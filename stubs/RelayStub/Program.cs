// Stand-in for the relay server, a separate server program that is not part of this library and
// cannot be had here. It only pairs one device with its viewer and passes their binary frames on,
// so that FileTransferHandler can be run end to end. Start:
//   dotnet run --project stubs/RelayStub -- --urls http://127.0.0.1:5800
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Fernwartung.Shared.Protocol;

RelayStub.RelayServer.Create(args).Run();

namespace RelayStub
{
    /// <summary>
    /// Relay-Ersatz: Geraete und Viewer melden sich per WebSocket auf <c>/</c> mit einer
    /// <see cref="HelloMessage"/> an; Binaer-Nachrichten gehen unveraendert an die Gegenseite mit
    /// derselben device_uid.
    /// </summary>
    public static class RelayServer
    {
        private static readonly byte[] SessionEndedJson =
            JsonSerializer.SerializeToUtf8Bytes(new SimpleMessage { Type = "session_ended" });

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var devices = new ConcurrentDictionary<string, Peer>();
            var viewers = new ConcurrentDictionary<string, Peer>();
            app.UseWebSockets();
            app.Map("/", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // Stopping the relay ends every connection instead of waiting for them to close.
                var peer = new Peer(socket, app.Lifetime.ApplicationStopping);
                if (await peer.ReceiveAsync() is not { Type: WebSocketMessageType.Text } first)
                    return;
                var hello = JsonSerializer.Deserialize<HelloMessage>(first.Data)!;
                var isViewer = hello.Role == "viewer";
                var own = isViewer ? viewers : devices;
                var partners = isViewer ? devices : viewers;
                own[hello.DeviceUid] = peer;
                try
                {
                    while (await peer.ReceiveAsync() is { } message)
                    {
                        // Without a partner under the same device_uid the frame is dropped.
                        if (message.Type == WebSocketMessageType.Binary && partners.TryGetValue(hello.DeviceUid, out var partner))
                            await partner.SendAsync(message.Data, WebSocketMessageType.Binary);
                    }
                }
                finally
                {
                    // Only this connection is unregistered; a newer viewer of the same device stays paired.
                    if (own.TryRemove(new(hello.DeviceUid, peer)) && isViewer
                        && devices.TryGetValue(hello.DeviceUid, out var device))
                    {
                        await device.SendAsync(SessionEndedJson, WebSocketMessageType.Text);
                    }
                }
            });
            return app;
        }

        private sealed class Peer(WebSocket socket, CancellationToken stopping)
        {
            // Both directions of a pair send to the same socket, and a WebSocket takes one send at a time.
            private readonly SemaphoreSlim _sendLock = new(1, 1);
            private readonly byte[] _buffer = new byte[64 * 1024];

            /// <summary>Die naechste ganze Nachricht, oder null, wenn die Verbindung endet.</summary>
            public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync()
            {
                using var message = new MemoryStream();
                try
                {
                    while (true)
                    {
                        var result = await socket.ReceiveAsync(_buffer, stopping);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            await AnswerCloseAsync();
                            return null;
                        }
                        message.Write(_buffer, 0, result.Count);
                        if (result.EndOfMessage)
                            return (result.MessageType, message.ToArray());
                    }
                }
                catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
                {
                    return null;
                }
            }

            /// <summary>Beantwortet das Schliessen der Gegenseite, wie ein WebSocket-Server es tut.</summary>
            private async Task AnswerCloseAsync()
            {
                await _sendLock.WaitAsync();
                try
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, stopping);
                }
                finally
                {
                    _sendLock.Release();
                }
            }

            public async Task SendAsync(byte[] data, WebSocketMessageType type)
            {
                await _sendLock.WaitAsync();
                try
                {
                    await socket.SendAsync(data, type, endOfMessage: true, CancellationToken.None);
                }
                catch (Exception)
                {
                    // The partner went away meanwhile (the failure then shows as a WebSocket,
                    // disposal or cancellation error); the frame is dropped.
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }
    }
}
