// Example host: joins FileTransferHandler to the relay as the service's start does, so that a
// viewer connected to the relay can use this machine's files.
//   dotnet run --project examples/FileTransferHost -- <relay-url> <device-uid>
using System.Runtime.InteropServices;
using Fernwartung.Shared;
using Fernwartung.Shared.Protocol;
using Microsoft.Extensions.Logging;

if (args.Length != 2)
{
    Console.Error.WriteLine("Aufruf: FileTransferHost <relay-url> <device-uid>");
    return 2;
}

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Cancel();
};

IpcPaths.Ensure();
var statusPublisher = new ServiceStatusPublisher(IpcPaths.Combine("status.json"));
var relay = new RelayClient();
await relay.ConnectAsync(new Uri(args[0]), new HelloMessage
{
    DeviceUid = args[1],
    Hostname = Environment.MachineName,
    OsVersion = RuntimeInformation.OSDescription,
    Platform = Environment.OSVersion.Platform.ToString(),
    ClientVersion = AppVersion.Value,
}, stop.Token);

using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
// The handler subscribes itself to the relay's events.
_ = new FileTransferHandler(loggerFactory.CreateLogger<FileTransferHandler>(), relay, statusPublisher);
Console.WriteLine($"Verbunden mit {args[0]} als Geraet {args[1]} - warte auf Viewer (Strg+C beendet).");

try
{
    await relay.RunAsync(stop.Token);
}
catch (OperationCanceledException)
{
}
return 0;
