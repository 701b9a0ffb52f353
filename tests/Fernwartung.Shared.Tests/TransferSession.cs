using System.Threading.Channels;
using Fernwartung.Shared.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using RelayStub;

namespace Fernwartung.Shared.Tests;

/// <summary>Der Relay-Ersatz auf einem freien Loopback-Port, einmal fuer alle Tests einer Klasse.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private readonly WebApplication _relay = RelayServer.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public Uri Uri { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await _relay.StartAsync();
        Uri = new Uri(_relay.Urls.Single().Replace("http://", "ws://"));
    }

    public async Task DisposeAsync() => await _relay.DisposeAsync();
}

/// <summary>
/// Ein Geraet, verbunden wie in examples/FileTransferHost, und ein Viewer am selben Relay, der
/// FileChunk-Frames schickt und die Antworten der Reihe nach liest.
/// </summary>
public sealed class TransferSession : IAsyncDisposable
{
    private readonly Uri _relay;
    private readonly string _deviceUid = Guid.NewGuid().ToString("N");
    private readonly string _root = Directory.CreateTempSubdirectory("fw-transfer-").FullName;
    private readonly CancellationTokenSource _deviceStop = new();
    private readonly RelayClient _device = new();
    private CancellationTokenSource _viewerStop = new();
    private RelayClient _viewer = null!;
    private Channel<byte[]> _frames = null!;

    private TransferSession(Uri relay)
    {
        _relay = relay;
        Files = Directory.CreateDirectory(Path.Combine(_root, "dateien")).FullName;
    }

    public string Files { get; }

    public string StatusPath => Path.Combine(_root, "status.json");

    public FileTransferHandler Handler { get; private set; } = null!;

    public static async Task<TransferSession> StartAsync(Uri relay)
    {
        var session = new TransferSession(relay);
        await session._device.ConnectAsync(relay, new HelloMessage
        {
            DeviceUid = session._deviceUid,
            Hostname = "testgeraet",
            ClientVersion = AppVersion.Value,
        }, CancellationToken.None);
        session.Handler = new FileTransferHandler(NullLogger<FileTransferHandler>.Instance, session._device,
            new ServiceStatusPublisher(session.StatusPath));
        _ = session._device.RunAsync(session._deviceStop.Token);
        await session.ConnectViewerAsync();
        return session;
    }

    public async Task ConnectViewerAsync()
    {
        var frames = Channel.CreateUnbounded<byte[]>();
        _frames = frames;
        _viewerStop = new CancellationTokenSource();
        _viewer = new RelayClient();
        _viewer.BinaryMessageReceived += frame => frames.Writer.TryWrite(frame);
        await _viewer.ConnectAsync(_relay, new HelloMessage { Role = "viewer", DeviceUid = _deviceUid }, CancellationToken.None);
        _ = _viewer.RunAsync(_viewerStop.Token);

        // The relay registers the device on the device's own connection; a listing shows when
        // the viewer's frames reach it. Answers come in request order, so once the newest probe
        // is answered, no older one can follow.
        for (ushort probe = 1; probe <= 20; probe++)
        {
            await SendAsync(FileChunkSubtypes.ListRequest, w => { w.WriteU16(probe); w.WriteString16(Files); });
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            try
            {
                while (new FrameReader(await frames.Reader.ReadAsync(wait.Token), 2).ReadU16() != probe)
                {
                }
                return;
            }
            catch (OperationCanceledException)
            {
            }
        }
        throw new TimeoutException("Viewer erreicht das Geraet nicht.");
    }

    /// <summary>Trennt den Viewer und wartet, bis das Geraet das Sitzungsende erhalten hat.</summary>
    public async Task DropViewerAsync()
    {
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEnded() => ended.TrySetResult();
        _device.SessionEnded += OnEnded;
        _viewerStop.Cancel();
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _device.SessionEnded -= OnEnded;
    }

    public Task SendAsync(byte subtype, Action<FrameWriter> fields)
    {
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(subtype);
        fields(writer);
        return _viewer.SendBinaryAsync(writer.ToArray(), CancellationToken.None);
    }

    /// <summary>Die naechste Antwort; sie muss vom erwarteten Subtyp sein.</summary>
    public async Task<byte[]> ExpectAsync(byte subtype)
    {
        var frame = await NextAsync();
        Assert.Equal(SubstreamIds.FileChunk, frame[0]);
        Assert.Equal(subtype, frame[1]);
        return frame;
    }

    public async Task<bool> NothingArrivesAsync(TimeSpan within)
    {
        await Task.Delay(within);
        return !_frames.Reader.TryPeek(out _);
    }

    private async Task<byte[]> NextAsync()
        => await _frames.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// Liest eine Antwort der Form Kennung, Ok-Byte, String16-Meldung. FrameReader liest keine
    /// Einzelbytes, daher kommt das Ok-Byte direkt aus dem Frame; der Leser steht danach hinter
    /// der Meldung.
    /// </summary>
    public static (bool Ok, string Message, FrameReader After) Status(byte[] frame, int idBytes)
    {
        var rest = new FrameReader(frame, 3 + idBytes);
        return (frame[2 + idBytes] == 1, rest.ReadString16(), rest);
    }

    /// <summary>
    /// Nimmt die Fragmente eines Downloads bis DownloadComplete entgegen, bestaetigt jedes und
    /// liefert die Bytes; mit <paramref name="offsets"/> werden Fragmente mit Offset erwartet.
    /// </summary>
    public async Task<byte[]> ReceiveDownloadAsync(uint transferId, List<ulong>? offsets = null)
    {
        var data = new MemoryStream();
        while (true)
        {
            var frame = await NextAsync();
            var reader = new FrameReader(frame, 2);
            Assert.Equal(transferId, reader.ReadU32());
            if (frame[1] == FileChunkSubtypes.DownloadComplete)
                return data.ToArray();

            Assert.Equal(offsets == null ? FileChunkSubtypes.ChunkDownload : FileChunkSubtypes.ChunkDownloadV2, frame[1]);
            offsets?.Add(reader.ReadU64());
            var header = offsets == null ? 6 : 14;
            data.Write(frame, header, frame.Length - header);
            await SendAsync(FileChunkSubtypes.ChunkAck, w => w.WriteU32(transferId));
        }
    }

    public ValueTask DisposeAsync()
    {
        _viewerStop.Cancel();
        _deviceStop.Cancel();
        Directory.Delete(_root, recursive: true);
        return ValueTask.CompletedTask;
    }
}
