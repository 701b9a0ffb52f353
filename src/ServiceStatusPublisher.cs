using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fernwartung.Shared;

/// <summary>
/// Zeigt den Programmen, die den ipc-Ordner lesen, die laufende Datei-Uebertragung des Dienstes.
/// Jeder Aufruf schreibt die Statusdatei neu: <c>{"transfer": {...}}</c> bzw.
/// <c>{"transfer": null}</c>, wenn keine Uebertragung laeuft.
/// </summary>
public sealed class ServiceStatusPublisher
{
    private readonly string _statusPath;
    private readonly object _writeLock = new();
    private DateTime _startedAtUtc;

    public ServiceStatusPublisher(string statusPath)
    {
        _statusPath = statusPath;
    }

    public void SetTransferProgress(string fileName, string direction, long totalBytes, long transferredBytes, bool isStart)
    {
        lock (_writeLock)
        {
            // Only the start of a transfer sets the start time; progress updates keep it.
            if (isStart)
                _startedAtUtc = DateTime.UtcNow;
            Write(new TransferProgress
            {
                FileName = fileName,
                Direction = direction,
                TotalBytes = totalBytes,
                TransferredBytes = transferredBytes,
                StartedAtUtc = _startedAtUtc,
            });
        }
    }

    public void ClearTransferProgress()
    {
        lock (_writeLock)
        {
            Write(null);
        }
    }

    private void Write(TransferProgress? transfer)
    {
        try
        {
            File.WriteAllText(_statusPath, JsonSerializer.Serialize(new StatusFile { Transfer = transfer }));
        }
        catch
        {
            // The status file is only a display aid; a failed write must not disturb the transfer.
        }
    }

    private sealed class StatusFile
    {
        [JsonPropertyName("transfer")]
        public TransferProgress? Transfer { get; init; }
    }

    private sealed class TransferProgress
    {
        [JsonPropertyName("file_name")]
        public required string FileName { get; init; }

        [JsonPropertyName("direction")]
        public required string Direction { get; init; }

        [JsonPropertyName("total_bytes")]
        public long TotalBytes { get; init; }

        [JsonPropertyName("transferred_bytes")]
        public long TransferredBytes { get; init; }

        [JsonPropertyName("started_at_utc")]
        public DateTime StartedAtUtc { get; init; }
    }
}
