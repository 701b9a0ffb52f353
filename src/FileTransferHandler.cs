/*
 * Serves a remote viewer's file operations that arrive as FileChunk frames from the relay:
 * directory listings, uploads written chunk by chunk with one ACK per chunk, downloads of single
 * files or of ZIP archives built in the temp folder, and delete, rename and mkdir requests.
 * OnBinaryMessageFromRelay reads the subtype byte and dispatches to one handler per request. Each
 * handler parses its frame with FrameReader and answers with a FrameWriter frame through Send.
 * Active transfers live in dictionaries keyed by transfer id; when the session ends they move into
 * paused dictionaries keyed by path, where a resume request can pick them up until a timer sweeps
 * them out after the grace period. Downloads are pumped under a per-transfer lock, limited to a
 * window of unacknowledged chunks and, when the viewer sets a limit, spaced out by one send clock
 * shared by all downloads.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
namespace Fernwartung.Shared
{
/// <summary>
/// Datei-Übertragung im Unattended-Host.
///
/// <para>Verarbeitet die FileChunk-Frames vom Relay: Verzeichnislisting, Upload, Download
/// (einzelne Dateien oder als ZIP), Löschen, Umbenennen und Anlegen von Ordnern sowie das
/// Fortsetzen unterbrochener Übertragungen innerhalb einer Wartefrist.</para>
///
/// <para>Downloads werden über ein Sendefenster mit ACKs gesteuert und können vom Viewer in der
/// Bandbreite begrenzt werden. Die ZIP-Erstellung läuft außerhalb des Empfangs-Threads.</para>
/// </summary>
public sealed class FileTransferHandler
{
    /// <summary>
    /// Payload size of one download chunk, 131,072 bytes. The last chunk of a file is shorter,
    /// because the buffer is sized to the remaining byte count.
    /// </summary>
    const int ChunkSize = 128 * 1024;
    /// <summary>
    /// Maximum number of sent but not yet acknowledged chunks per download. At the full chunk size
    /// this allows 192 × 131,072 = 25,165,824 bytes (24 MiB) in flight.
    /// </summary>
    const int DownloadWindow = 192;
    /// <summary>
    /// When the throttle's backlog reaches this many milliseconds, the pump stops reading ahead and
    /// waits for the next ACK instead of queuing more delayed chunks.
    /// </summary>
    const int ThrottleLookaheadMs = 1000;
    readonly ILogger<FileTransferHandler> _logger;
    readonly RelayClient _relayClient;
    readonly ServiceStatusPublisher _statusPublisher;

    /// <summary>
    /// Viewer-set limit in bytes per second; zero or less means unthrottled. It is read and written
    /// with Interlocked because it is set on the receive thread and read wherever chunks are
    /// pumped.
    /// </summary>
    long _bandwidthLimitBytesPerSec;
    /// <summary>
    /// Tick-count time (Environment.TickCount64, in ms) at which the next throttled chunk may go
    /// out. It is shared by all downloads, so the limit applies to their sum, and it is guarded by
    /// _throttleLock.
    /// </summary>
    long _nextSendAllowedMs;
    readonly object _throttleLock = new();
    /// <summary>
    /// Set from the viewer's capability frame and cleared at session end. It decides, per chunk,
    /// whether the offset-carrying download frame is used.
    /// </summary>
    volatile bool _viewerSupportsChunkOffsets;

    /// <summary>
    /// Ist dieser Wert <c>false</c>, werden alle eingehenden Dateiübertragungs-Frames ignoriert.
    /// </summary>
    public bool Enabled { get; set; } = true;

    // transferId -> aktiver Upload bzw. Download.
    readonly ConcurrentDictionary<uint, UploadState> _uploads = new();
    readonly ConcurrentDictionary<uint, DownloadState> _downloads = new();

    // ZIP-Erstellungen in Bearbeitung, Schlüssel ist die transferId.
    readonly ConcurrentDictionary<uint, CancellationTokenSource> _zipBuilds = new();

    // Bei Sitzungsende unterbrochene Transfers, die innerhalb der Wartefrist fortgesetzt werden können.
    // Schlüssel sind der Zielpfad (Upload) bzw. der Quellpfad/ZIP-Schlüssel (Download).
    readonly ConcurrentDictionary<string, PausedUpload> _pausedUploads = new();
    readonly ConcurrentDictionary<string, PausedDownload> _pausedDownloads = new();
    /// <summary>
    /// Fires every 30 seconds on a thread-pool thread to drop paused transfers whose grace period
    /// has run out.
    /// </summary>
    readonly Timer _pausedTransferSweepTimer;
    /// <summary>
    /// How long a transfer interrupted by a session end stays resumable. Every pause taken in one
    /// OnSessionEnded call shares the same deadline.
    /// </summary>
    static readonly TimeSpan PausedTransferGracePeriod = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Subscribes to the relay's frame and session-end events, so all handlers below run on
    /// whatever thread raises them. The sweep timer's first run comes 30 seconds after
    /// construction.
    /// </summary>
    public FileTransferHandler(ILogger<FileTransferHandler> logger, RelayClient relayClient,
        ServiceStatusPublisher statusPublisher)
    {
        _logger = logger;
        _relayClient = relayClient;
        _statusPublisher = statusPublisher;
        relayClient.BinaryMessageReceived += OnBinaryMessageFromRelay;
        relayClient.SessionEnded += OnSessionEnded;
        _pausedTransferSweepTimer = new Timer(_ => SweepExpiredPausedTransfers(),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Moves every active upload and download into the paused dictionaries, keyed by path, so that
    /// a later session can resume them within PausedTransferGracePeriod. Streams are closed here,
    /// and a resume reopens the file from FullPath. ZIP builds still in progress are not touched.
    /// Keys are snapshotted with ToArray, and TryRemove skips any entry that another thread removed
    /// first.
    /// </summary>
    void OnSessionEnded()
    {
        var pauseDeadline = DateTime.UtcNow.Add(PausedTransferGracePeriod);

        foreach (var id in _uploads.Keys.ToArray())
        {
            if (!_uploads.TryRemove(id, out var state))
                continue;
            // Upload pauses are keyed by the full destination path, which is the same value
            // HandleUploadResume rebuilds from the directory and file name it receives.
            var dest = state.Stream.Name;
            // The partial file itself stays on disk; its length becomes the resume offset.
            try { state.Stream.Dispose(); } catch { }
            _pausedUploads[dest] = new PausedUpload
            {
                FullPath = dest,
                FileName = state.FileName,
                TotalBytes = state.TotalBytes,
                ExpiresAtUtc = pauseDeadline,
            };
        }

        foreach (var id in _downloads.Keys.ToArray())
        {
            if (!_downloads.TryRemove(id, out var state))
                continue;
            // Closing under SyncRoot keeps a pump on another thread from reading the stream while
            // it is being disposed.
            lock (state.SyncRoot)
            {
                try { state.Stream.Dispose(); } catch { }
            }
            // A newer pause of the same source replaces an older one; for a ZIP, that older temp
            // file is deleted here, since neither the sweep nor a resume could find it again.
            if (_pausedDownloads.TryGetValue(state.SourceKey, out var older) && older.IsTempFile)
            {
                try { File.Delete(older.FullPath); } catch { }
            }
            // Only path, name and temp flag are kept. The resume offset comes from the viewer,
            // because chunks sent before the session ended may not have arrived.
            _pausedDownloads[state.SourceKey] = new PausedDownload
            {
                FullPath = state.Stream.Name,
                FileName = state.FileName,
                IsTempFile = state.IsTempFile,
                ExpiresAtUtc = pauseDeadline,
            };
        }

        // Clears the status display, since no transfer is active any more.
        _statusPublisher.ClearTransferProgress();
        // With the download dictionary now emptied, this resets the shared send clock, so a future
        // download is not delayed by slots reserved for the dropped ones.
        ResetThrottleClockIfIdle();
        // A new viewer must announce its capabilities again. Until it does, chunks go out in the
        // older form without offsets.
        _viewerSupportsChunkOffsets = false;
    }

    /// <summary>
    /// Called by the timer. An expired upload pause deletes its partial destination file, because
    /// it can no longer be resumed. An expired download pause deletes only a temp ZIP and leaves a
    /// user's source file alone. Deletion happens only when TryRemove wins, so an entry that a
    /// resume took out in the meantime is not touched.
    /// </summary>
    void SweepExpiredPausedTransfers()
    {
        var now = DateTime.UtcNow;
        foreach (var (dest, paused) in _pausedUploads.ToArray())
        {
            if (paused.ExpiresAtUtc > now)
                continue;
            if (!_pausedUploads.TryRemove(dest, out _))
                continue;
            try { File.Delete(paused.FullPath); } catch { }
        }
        foreach (var (sourceKey, paused) in _pausedDownloads.ToArray())
        {
            if (paused.ExpiresAtUtc > now)
                continue;
            if (!_pausedDownloads.TryRemove(sourceKey, out _))
                continue;
            if (!paused.IsTempFile)
                continue;
            try { File.Delete(paused.FullPath); } catch { }
        }
    }

    /// <summary>
    /// Each frame starts with the substream id and a subtype byte. Anything shorter than two bytes
    /// or on another substream is ignored here, and unknown subtypes fall through the switch
    /// without a reply. Any exception a handler throws, including one from reading a truncated
    /// frame, is logged here instead of reaching the relay client.
    /// </summary>
    void OnBinaryMessageFromRelay(byte[] data)
    {
        if (data.Length < 2 || data[0] != SubstreamIds.FileChunk)
            return;
        if (!Enabled)
            return;

        try
        {
            switch (data[1])
            {
                case FileChunkSubtypes.ListRequest:
                    HandleListRequest(data);
                    break;
                case FileChunkSubtypes.UploadStart:
                    HandleUploadStart(data);
                    break;
                case FileChunkSubtypes.ChunkUpload:
                    HandleUploadChunk(data);
                    break;
                case FileChunkSubtypes.UploadComplete:
                    HandleUploadComplete(data);
                    break;
                case FileChunkSubtypes.DownloadRequest:
                    HandleDownloadRequest(data);
                    break;
                case FileChunkSubtypes.ChunkAck:
                    HandleChunkAck(data);
                    break;
                case FileChunkSubtypes.Cancel:
                    HandleCancel(data);
                    break;
                case FileChunkSubtypes.DeleteRequest:
                    HandleDeleteRequest(data);
                    break;
                case FileChunkSubtypes.RenameRequest:
                    HandleRenameRequest(data);
                    break;
                // Every other subtype is handled inline on the thread that raised the event.
                case FileChunkSubtypes.ZipDownloadRequest:
                    // Die ZIP-Erstellung kann länger dauern und darf den Empfang nicht blockieren.
                    RunOffReceiveThread(() => HandleZipDownloadRequest(data), "ZipDownloadRequest");
                    break;
                case FileChunkSubtypes.MkdirRequest:
                    HandleMkdirRequest(data);
                    break;
                case FileChunkSubtypes.BatchDeleteRequest:
                    HandleBatchDeleteRequest(data);
                    break;
                case FileChunkSubtypes.UploadResume:
                    HandleUploadResume(data);
                    break;
                case FileChunkSubtypes.DownloadResume:
                    HandleDownloadResume(data);
                    break;
                case FileChunkSubtypes.ZipDownloadResume:
                    HandleZipDownloadResume(data);
                    break;
                case FileChunkSubtypes.BandwidthLimit:
                    HandleBandwidthLimit(data);
                    break;
                case FileChunkSubtypes.FileTransferCaps:
                    HandleFileTransferCaps(data);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Fehler bei der Verarbeitung eines FileChunk-Frames (Subtyp 0x{Subtype:X2}).", data[1]);
        }
    }

    /// <summary>
    /// Führt einen FileChunk-Handler auf dem Thread-Pool aus, sodass der Empfangs-Thread
    /// sofort für weitere Frames (z.B. Abbruch oder ACKs) frei bleibt. Fehler werden protokolliert.
    /// </summary>
    void RunOffReceiveThread(Action handler, string description)
    {
        // The task is discarded and never awaited, so the only trace of a failure is the log entry
        // below.
        _ = Task.Run(() =>
        {
            try { handler(); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Fehler bei der Verarbeitung von {Description}.", description);
            }
        });
    }

    // --- Verzeichnislisting ---------------------------------------------------

    void HandleListRequest(byte[] data)
    {
        // Reads a request id, which is echoed in the response so the viewer can match it, and then
        // the directory path. The response is one ListResponse frame: a status byte, the resolved
        // path, a 16-bit entry count and, per entry, a type byte, size, modification time and
        // name.
        var reader = new FrameReader(data, 2);
        ushort requestId = reader.ReadU16();
        string path = reader.ReadString16();
        // leerer Pfad auf Nicht-Windows = Dateisystem-Wurzel "/" (Windows übernimmt die Laufwerksansicht)
        if (string.IsNullOrEmpty(path) && !OperatingSystem.IsWindows())
            path = "/";

        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.ListResponse);
        writer.WriteU16(requestId);
        try
        {
            // On Windows, an empty path asks for the drive list instead of a directory.
            if (string.IsNullOrEmpty(path))
            {
                // Drives that are not ready are left out, so the count written next matches the
                // entries that follow.
                var drives = DriveInfo.GetDrives().Where(d => d.IsReady).ToArray();
                writer.WriteByte(1);
                writer.WriteString16(string.Empty);
                writer.WriteU16((ushort)drives.Length);
                foreach (var dr in drives)
                {
                    writer.WriteByte(2); // Markierung für Laufwerke
                    // Drives carry no size or time; both fields are zero.
                    writer.WriteU64(0);
                    writer.WriteU64(0);
                    writer.WriteString16(dr.Name);
                }
            }
            else
            {
                string fullPath = Path.GetFullPath(path);
                // Directories come first (true sorts before false when descending), then names in
                // case-insensitive order. The list is capped at 65,535 entries so its count fits
                // the 16-bit field.
                var entries = new DirectoryInfo(fullPath)
                    .EnumerateFileSystemInfos()
                    .OrderByDescending(e => e is DirectoryInfo)
                    .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(ushort.MaxValue)
                    .ToArray();
                writer.WriteByte(1);
                writer.WriteString16(fullPath);
                writer.WriteU16((ushort)entries.Length);
                foreach (var entry in entries)
                {
                    bool isDir = entry is DirectoryInfo;
                    // Directories report size 0.
                    ulong size = entry is FileInfo fi ? (ulong)fi.Length : 0UL;
                    // The last write time is sent as milliseconds since the Unix epoch, in UTC.
                    ulong modTime = (ulong)new DateTimeOffset(entry.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                    writer.WriteByte(isDir ? (byte)1 : (byte)0);
                    writer.WriteU64(size);
                    writer.WriteU64(modTime);
                    writer.WriteString16(entry.Name);
                }
            }
        }
        catch (Exception ex)
        {
            // Der Fehler wird dem Viewer in der Listing-Antwort selbst gemeldet.
            writer = new FrameWriter();
            // The writer is rebuilt from the header because a failure during enumeration may have
            // left a partial entry list in the old one.
            writer.WriteByte(SubstreamIds.FileChunk);
            writer.WriteByte(FileChunkSubtypes.ListResponse);
            writer.WriteU16(requestId);
            // Status byte 0 marks the failure; the frame then carries only the message and no
            // entries.
            writer.WriteByte(0);
            writer.WriteString16(DescribeError(ex));
        }

        Send(writer);
    }

    // --- Datei-Upload ---------------------------------------------------------

    void HandleUploadStart(byte[] data)
    {
        // Opens the upload's destination and registers it under the transfer id. The viewer then
        // sends ChunkUpload frames and finally UploadComplete. A TransferStatus frame answers both
        // outcomes: ok with an empty message, or failed with the reason.
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        string destDir = reader.ReadString16();
        // The relative name is cleaned before use; see SanitizeRelativeUploadPath for which path
        // components are kept.
        string relative = SanitizeRelativeUploadPath(reader.ReadString16());
        // The size is used only for progress reporting and the pause record; the bytes written are
        // not checked against it.
        long totalSize = (long)reader.ReadU64();

        string? error = null;
        FileStream? stream = null;
        try
        {
            if (string.IsNullOrWhiteSpace(relative))
            {
                error = "Ungültiger Dateiname.";
            }
            else
            {
                string dest = Path.Combine(Path.GetFullPath(destDir), relative);
                // A fresh upload to the same destination discards any paused one, and
                // FileMode.Create below then truncates the partial file it left.
                _pausedUploads.TryRemove(dest, out _);
                string? parent = Path.GetDirectoryName(dest);
                // Nested relative names such as a/b/c.txt need their subdirectories created first.
                if (!string.IsNullOrEmpty(parent))
                    Directory.CreateDirectory(parent);
                // FileShare.None keeps other processes from opening the file while it is being
                // written.
                stream = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            }
        }
        catch (Exception ex)
        {
            error = DescribeError(ex);
        }

        // State and progress are registered only when the file opened, so a failed start leaves
        // nothing behind to clean up.
        if (stream != null)
        {
            _uploads[transferId] = new UploadState { Stream = stream, FileName = relative, TotalBytes = totalSize };
            _statusPublisher.SetTransferProgress(relative, "upload", totalSize, 0, isStart: true);
        }
        SendTransferStatus(transferId, ok: error == null, message: error ?? string.Empty);
    }

    /// <summary>
    /// Wandelt einen vom Viewer gesendeten Upload-Dateinamen in einen Pfad RELATIV zum gewaehlten
    /// Zielverzeichnis um. Ein einfacher Dateiname (keine Trennzeichen) kommt unveraendert durch;
    /// bei einem verschachtelten, relativen Pfad bleiben nur die Komponenten erhalten, die weder
    /// "." noch ".." sind und keinen Doppelpunkt (Laufwerksbezeichner) enthalten. Bleibt nichts
    /// uebrig, wird ein leerer String geliefert (-> Ungueltiger Dateiname).
    /// </summary>
    static string SanitizeRelativeUploadPath(string relPath)
    {
        // Example: a/./b/../c.txt splits into a, ., b, .. and c.txt. Removing . and .. leaves a, b
        // and c.txt, joined with the platform separator, so .. is dropped rather than resolved and
        // b stays. A name like C:\x\y.txt loses the C: component and keeps x and y.txt.
        string[] safeComponents = relPath
            .Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != "." && s != ".." && !s.Contains(':'))
            .ToArray();
        // An input made only of separators, dots or drive parts yields the empty string, which
        // callers treat as an invalid name.
        return safeComponents.Length == 0 ? string.Empty : Path.Combine(safeComponents);
    }

    void HandleUploadChunk(byte[] data)
    {
        // Frame layout: bytes 0–1 are the header, bytes 2–5 the little-endian transfer id, and the
        // rest raw file data. The payload is written at the stream's current position, so chunks
        // must arrive in order.
        uint transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        if (!_uploads.TryGetValue(transferId, out var state))
        {
            // Chunks for an id with no open upload, for example after a cancel or a session end,
            // are answered with a failed status.
            SendTransferStatus(transferId, ok: false, message: "Unbekannte Übertragung.");
            return;
        }
        try
        {
            // Example: a 131,078-byte frame carries 131,072 bytes of data.
            int chunkLen = data.Length - 6;
            state.Stream.Write(data, 6, chunkLen);
            state.TransferredBytes += chunkLen;
            _statusPublisher.SetTransferProgress(state.FileName, "upload", state.TotalBytes, state.TransferredBytes, isStart: false);
            // One ACK per written chunk lets the viewer pace its uploads.
            SendChunkAck(transferId);
        }
        catch (Exception ex)
        {
            // A write failure ends the upload. The state is removed first, so later chunks get the
            // unknown-transfer reply; then the partial file is closed and deleted.
            _uploads.TryRemove(transferId, out _);
            CloseAndDeletePartialUpload(state.Stream);
            _statusPublisher.ClearTransferProgress();
            SendTransferStatus(transferId, ok: false, message: DescribeError(ex));
        }
    }

    /// <summary>
    /// Unknown ids are ignored without a reply. Flush and dispose both run inside the try, so an
    /// error writing out buffered data fails the upload and deletes the partial file instead of
    /// reporting success.
    /// </summary>
    void HandleUploadComplete(byte[] data)
    {
        uint transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        if (!_uploads.TryRemove(transferId, out var state))
            return;
        _statusPublisher.ClearTransferProgress();
        try
        {
            state.Stream.Flush();
            state.Stream.Dispose();
            SendTransferStatus(transferId, ok: true, message: string.Empty);
        }
        catch (Exception ex)
        {
            CloseAndDeletePartialUpload(state.Stream);
            SendTransferStatus(transferId, ok: false, message: DescribeError(ex));
        }
    }

    // --- Datei-Download -------------------------------------------------------

    void HandleDownloadRequest(byte[] data)
    {
        // Opens the file, answers with a DownloadResponse frame carrying size and name, and only
        // then starts the pump, so the viewer learns the total before the first chunk arrives. The
        // full path also serves as the pause key for resuming.
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        string filePath = reader.ReadString16();

        string? error = null;
        FileStream? stream = null;
        long totalSize = 0;
        string fileName = string.Empty;
        string? sourcePath = null;
        try
        {
            sourcePath = Path.GetFullPath(filePath);
            var info = new FileInfo(sourcePath);
            if (!info.Exists)
            {
                error = "Datei nicht gefunden.";
            }
            else
            {
                // A new download of the same file replaces a paused one. A paused source file is
                // not temporary, so nothing is deleted.
                _pausedDownloads.TryRemove(sourcePath, out _);
                // FileShare.ReadWrite lets other programs keep writing the file. If it shrinks
                // meanwhile, SendOneDownloadChunk notices the early end and fails the transfer.
                stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The size is fixed at open time, and the pump sends exactly this many bytes.
                totalSize = info.Length;
                fileName = info.Name;
            }
        }
        catch (Exception ex)
        {
            error = DescribeError(ex);
        }

        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.DownloadResponse);
        writer.WriteU32(transferId);
        writer.WriteByte(error == null ? (byte)1 : (byte)0);
        writer.WriteString16(error ?? string.Empty);
        if (error == null)
        {
            writer.WriteU64((ulong)totalSize);
            writer.WriteString16(fileName);
        }
        Send(writer);

        if (stream != null)
        {
            _downloads[transferId] = new DownloadState
            {
                Stream = stream,
                FileName = fileName,
                TotalBytes = totalSize,
                Remaining = totalSize,
                SourceKey = sourcePath!,
                IsTempFile = false,
            };
            _statusPublisher.SetTransferProgress(fileName, "download", totalSize, 0, isStart: true);
            PumpDownloadChunks(transferId);
        }
    }

    /// <summary>
    /// Runs on the thread pool (see RunOffReceiveThread) so a Cancel frame can reach the build
    /// while it runs. It writes all selected files and folders into a temp ZIP and answers with a
    /// DownloadResponse like a plain download. It then pumps the ZIP as a temporary download
    /// source, which is deleted when the transfer ends.
    /// </summary>
    void HandleZipDownloadRequest(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        // A zero count is valid framing and is answered with the no-selection error.
        ushort pathCount = reader.ReadU16();
        var paths = new string[pathCount];
        for (int i = 0; i < pathCount; i++)
            paths[i] = reader.ReadString16();

        string? error = null;
        string? zipTempPath = null;
        long zipSize = 0;
        string zipFileName = BuildZipFileName(paths);
        // Key for pausing and resuming; the same list of paths in the same order yields the same
        // key.
        string sourceKey = BuildZipSourceKey(paths);

        if (paths.Length == 0)
        {
            error = "Keine Auswahl.";
        }
        else
        {
            // Frischer Download der GLEICHEN Auswahl ersetzt die Pausierung
            if (_pausedDownloads.TryRemove(sourceKey, out var staleZip))
            {
                // The old temp ZIP is deleted, because nothing would reference it once its entry
                // is gone.
                try { File.Delete(staleZip.FullPath); } catch { }
            }

            // Registered under the transfer id so HandleCancel can signal it. The entry is removed
            // in finally, and the source is disposed when the method returns.
            using var cts = new CancellationTokenSource();
            _zipBuilds[transferId] = cts;
            try
            {
                // The transfer id plus a new GUID keeps temp names distinct even when the same id
                // is reused.
                zipTempPath = Path.Combine(Path.GetTempPath(), $"fw-zip-{transferId}-{Guid.NewGuid():N}.zip");
                using (var outStream = new FileStream(zipTempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create))
                {
                    foreach (var raw in paths)
                    {
                        // Cancellation is checked before each selected path and, inside
                        // AddDirectoryToZip, before each file. A CreateEntryFromFile call already
                        // running for a large file therefore completes before the cancel takes
                        // effect.
                        cts.Token.ThrowIfCancellationRequested();
                        string full = Path.GetFullPath(raw);
                        if (Directory.Exists(full))
                        {
                            // Trailing separators are trimmed, so a folder given as /data/proj/
                            // still yields the root entry name proj.
                            string rootName = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            AddDirectoryToZip(archive, full, rootName, cts.Token);
                        }
                        else if (File.Exists(full))
                        {
                            archive.CreateEntryFromFile(full, Path.GetFileName(full));
                        }
                        else
                        {
                            // A missing entry fails the whole archive rather than producing a
                            // partial ZIP, and DescribeError turns it into the file-not-found
                            // message.
                            throw new FileNotFoundException("Datei oder Ordner nicht gefunden.", full);
                        }
                    }
                }
                // The size is read after the using blocks have disposed the archive, so the ZIP's
                // central directory has already been written.
                zipSize = new FileInfo(zipTempPath).Length;
            }
            catch (OperationCanceledException)
            {
                // Viewer hat den Download (waehrend sich die ZIP noch baut) abgebrochen.
                if (zipTempPath != null)
                {
                    try { File.Delete(zipTempPath); } catch { }
                }
                // A cancelled build sends no DownloadResponse and registers no download.
                _statusPublisher.ClearTransferProgress();
                _logger.LogInformation("ZIP-Erstellung für Übertragung {TransferId} wurde vom Viewer abgebrochen.",
                    transferId);
                return;
            }
            catch (Exception ex)
            {
                error = DescribeError(ex);
                if (zipTempPath != null)
                {
                    try { File.Delete(zipTempPath); } catch { }
                    // Clearing the path keeps the code below from opening and pumping the deleted
                    // file.
                    zipTempPath = null;
                }
            }
            finally
            {
                _zipBuilds.TryRemove(transferId, out _);
            }
        }

        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.DownloadResponse);
        writer.WriteU32(transferId);
        writer.WriteByte(error == null ? (byte)1 : (byte)0);
        writer.WriteString16(error ?? string.Empty);
        if (error == null)
        {
            writer.WriteU64((ulong)zipSize);
            writer.WriteString16(zipFileName);
        }
        Send(writer);

        if (zipTempPath != null)
        {
            // The ZIP is reopened for reading now that the writer has closed it. FileShare.Read
            // keeps writers out of it while it is being served.
            var zipStream = new FileStream(zipTempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096);
            _downloads[transferId] = new DownloadState
            {
                Stream = zipStream,
                FileName = zipFileName,
                TotalBytes = zipSize,
                Remaining = zipSize,
                SourceKey = sourceKey,
                IsTempFile = true,
            };
            _statusPublisher.SetTransferProgress(zipFileName, "download", zipSize, 0, isStart: true);
            PumpDownloadChunks(transferId);
        }
    }

    /// <summary>
    /// The prefix begins with a NUL character and the paths are joined with U+0001. This sets ZIP
    /// keys apart from the full-path keys of single-file downloads that share _pausedDownloads.
    /// </summary>
    static string BuildZipSourceKey(string[] paths)
        => "\0zip:" + string.Join('\u0001', paths);

    /// <summary>
    /// Reopens a paused upload's partial file and tells the viewer how many bytes are already on
    /// disk. The viewer then continues with ChunkUpload frames from that offset under the new
    /// transfer id. The destination is rebuilt exactly as in HandleUploadStart, so directory and
    /// name must match the original request.
    /// </summary>
    void HandleUploadResume(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        string destDir = reader.ReadString16();
        string fileName = reader.ReadString16();

        string? error = null;
        FileStream? stream = null;
        long resumeOffset = 0;
        PausedUpload? paused = null;
        try
        {
            string relative = SanitizeRelativeUploadPath(fileName);
            if (string.IsNullOrWhiteSpace(relative))
            {
                error = "Ungültiger Dateiname.";
            }
            else
            {
                string dest = Path.Combine(Path.GetFullPath(destDir), relative);
                // TryRemove makes a resume one-shot: a second resume for the same path finds
                // nothing, and the sweep cannot delete the file once it has been taken.
                if (!_pausedUploads.TryRemove(dest, out paused))
                {
                    error = "Keine unterbrochene Übertragung gefunden oder Wartefrist abgelaufen.";
                }
                else
                {
                    stream = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.None);
                    // Example: if 3,000,000 of 10,000,000 bytes reached the file before the
                    // session ended, writing continues at offset 3,000,000 and progress restarts
                    // from there.
                    resumeOffset = stream.Length;
                    stream.Position = resumeOffset;
                }
            }
        }
        catch (Exception ex)
        {
            error = DescribeError(ex);
        }

        if (stream != null && paused != null)
        {
            _uploads[transferId] = new UploadState
            {
                Stream = stream,
                FileName = paused.FileName,
                TotalBytes = paused.TotalBytes,
                TransferredBytes = resumeOffset,
            };
            _statusPublisher.SetTransferProgress(paused.FileName, "upload", paused.TotalBytes, resumeOffset, isStart: true);
        }

        // The response carries the offset only on success.
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.UploadResumeResponse);
        writer.WriteU32(transferId);
        writer.WriteByte(error == null ? (byte)1 : (byte)0);
        writer.WriteString16(error ?? string.Empty);
        if (error == null)
        {
            writer.WriteU64((ulong)resumeOffset);
        }
        Send(writer);
    }

    /// <summary>
    /// Resolves the path the same way HandleDownloadRequest did, so it matches the pause key, and
    /// leaves the rest to ResumeDownload. receivedOffset is the byte count the viewer already
    /// holds.
    /// </summary>
    void HandleDownloadResume(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        long receivedOffset = (long)reader.ReadU64();
        string filePath = reader.ReadString16();

        string resolvedKey;
        try
        {
            resolvedKey = Path.GetFullPath(filePath);
        }
        catch (Exception ex)
        {
            SendDownloadResumeStatus(transferId, ok: false, message: DescribeError(ex),
                totalSize: 0, resumeOffset: 0, fileName: string.Empty);
            return;
        }

        ResumeDownload(transferId, resolvedKey, receivedOffset);
    }

    /// <summary>
    /// Rebuilds the ZIP key from the same path list as the original ZipDownloadRequest. The paths
    /// must come in the same order for the key to match.
    /// </summary>
    void HandleZipDownloadResume(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        uint transferId = reader.ReadU32();
        long receivedOffset = (long)reader.ReadU64();
        ushort pathCount = reader.ReadU16();
        var paths = new string[pathCount];
        for (int i = 0; i < pathCount; i++)
            paths[i] = reader.ReadString16();

        string sourceKey = BuildZipSourceKey(paths);
        ResumeDownload(transferId, sourceKey, receivedOffset);
    }

    /// <summary>
    /// Shared by both resume kinds: it takes the paused entry, reopens its file, seeks to the
    /// viewer's offset and restarts the pump under the new transfer id. The entry is taken out
    /// before the file checks, so any later outcome, success or failure, uses it up.
    /// </summary>
    void ResumeDownload(uint transferId, string sourceKey, long receivedOffset)
    {
        if (!_pausedDownloads.TryRemove(sourceKey, out var paused))
        {
            SendDownloadResumeStatus(transferId, ok: false,
                message: "Keine unterbrochene Übertragung gefunden oder Wartefrist abgelaufen.",
                totalSize: 0, resumeOffset: 0, fileName: string.Empty);
            return;
        }

        FileStream? stream = null;
        long totalSize = 0;
        long resumeOffset = 0;
        try
        {
            var info = new FileInfo(paused.FullPath);
            if (!info.Exists)
            {
                SendDownloadResumeStatus(transferId, ok: false, message: "Datei nicht mehr vorhanden.",
                    totalSize: 0, resumeOffset: 0, fileName: string.Empty);
                return;
            }
            totalSize = info.Length;
            // The offset is clamped into [0, totalSize]. A negative value starts from 0, and a
            // value beyond the end, e.g. 5,000 for a 4,000-byte file, becomes 4,000. Remaining is
            // then 0, and the first pump immediately sends DownloadComplete.
            resumeOffset = Math.Min(Math.Max(receivedOffset, 0), totalSize);
            stream = new FileStream(paused.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = resumeOffset;
        }
        catch (Exception ex)
        {
            SendDownloadResumeStatus(transferId, ok: false, message: DescribeError(ex),
                totalSize: 0, resumeOffset: 0, fileName: string.Empty);
            return;
        }

        // TotalBytes stays the full size, so chunk offsets and progress count from the start of
        // the file; Remaining covers only what is still to be sent.
        _downloads[transferId] = new DownloadState
        {
            Stream = stream,
            FileName = paused.FileName,
            TotalBytes = totalSize,
            Remaining = totalSize - resumeOffset,
            SourceKey = sourceKey,
            IsTempFile = paused.IsTempFile,
        };
        _statusPublisher.SetTransferProgress(paused.FileName, "download", totalSize, resumeOffset, isStart: true);
        // The status goes out before the pump, so the viewer knows the offset before the first
        // chunk arrives.
        SendDownloadResumeStatus(transferId, ok: true, message: string.Empty,
            totalSize: totalSize, resumeOffset: resumeOffset, fileName: paused.FileName);
        PumpDownloadChunks(transferId);
    }

    /// <summary>
    /// Frame layout: header, transfer id, status byte and message, then on success the total size,
    /// resume offset and file name. The defaults serve only the failure calls.
    /// </summary>
    void SendDownloadResumeStatus(uint transferId, bool ok, string message,
        long totalSize = 0, long resumeOffset = 0, string fileName = "")
    {
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.DownloadResumeResponse);
        writer.WriteU32(transferId);
        writer.WriteByte(ok ? (byte)1 : (byte)0);
        writer.WriteString16(message);
        if (ok)
        {
            writer.WriteU64((ulong)totalSize);
            writer.WriteU64((ulong)resumeOffset);
            writer.WriteString16(fileName);
        }
        Send(writer);
    }

    /// <summary>
    /// Adds every file below sourceDir, recursively, under entryRootName, with forward-slash
    /// separators as ZIP entry names use. Example: sourceDir /data/proj and file
    /// /data/proj/src/a.cs give the entry proj/src/a.cs. Only files are enumerated, so empty
    /// folders do not appear in the archive.
    /// </summary>
    static void AddDirectoryToZip(ZipArchive archive, string sourceDir, string entryRootName, CancellationToken ct)
    {
        var dir = new DirectoryInfo(sourceDir);
        foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            string relative = Path.GetRelativePath(sourceDir, file.FullName).Replace(Path.DirectorySeparatorChar, '/');
            archive.CreateEntryFromFile(file.FullName, entryRootName + "/" + relative);
        }
    }

    /// <summary>
    /// A single selection is named after its last path component, e.g. /data/proj/ gives proj.zip,
    /// falling back to Download.zip when that component is empty. Several selections get a name
    /// from the local date and time.
    /// </summary>
    static string BuildZipFileName(string[] paths)
    {
        if (paths.Length == 1)
        {
            string name = Path.GetFileName(paths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return (string.IsNullOrEmpty(name) ? "Download" : name) + ".zip";
        }
        return $"Auswahl_{DateTime.Now:yyyyMMdd_HHmmss}.zip";
    }

    // --- Flusssteuerung (sliding window) -------------------------------------

    void HandleChunkAck(byte[] data)
    {
        // An ACK frees one window slot. The count is floored at 0, so a duplicate or late ACK
        // cannot push it negative. The pump runs even if the id is unknown, in which case it
        // returns at once.
        uint transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        if (_downloads.TryGetValue(transferId, out var state))
        {
            lock (state.SyncRoot)
            {
                state.InFlight = Math.Max(0, state.InFlight - 1);
            }
        }
        PumpDownloadChunks(transferId);
    }

    /// <summary>
    /// Stops a transfer at any stage: it signals a running ZIP build, deletes a partial upload, or
    /// closes a download and deletes its temp ZIP. Each of the three checks runs independently, and
    /// no reply is sent. Queued chunks of a cancelled download are dropped, because their send
    /// first checks that the state is still registered.
    /// </summary>
    void HandleCancel(byte[] data)
    {
        uint transferId = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        if (_zipBuilds.TryGetValue(transferId, out var cts))
            cts.Cancel();
        if (_uploads.TryRemove(transferId, out var upState))
        {
            CloseAndDeletePartialUpload(upState.Stream);
            _statusPublisher.ClearTransferProgress();
        }
        if (_downloads.TryRemove(transferId, out var state))
        {
            lock (state.SyncRoot)
            {
                CloseDownloadStream(state);
            }
            _statusPublisher.ClearTransferProgress();
            // Once the last download is gone, the shared send clock is reset.
            ResetThrottleClockIfIdle();
        }
    }

    /// <summary>
    /// The send clock is shared by every download, so it is reset only when none are active;
    /// otherwise it would cut into slots reserved for another download. Resetting it to now
    /// discards any future time reserved for chunks that will no longer be sent.
    /// </summary>
    void ResetThrottleClockIfIdle()
    {
        if (_downloads.IsEmpty)
        {
            lock (_throttleLock)
            {
                _nextSendAllowedMs = Environment.TickCount64;
            }
        }
    }

    /// <summary>
    /// Schließt den Quell-Strom eines Downloads; ist er eine erstellte ZIP-Tempdatei
    /// (<see cref="DownloadState.IsTempFile"/>), wird die Datei anschließend gelöscht.
    /// Muss im SyncRoot des Zustands aufgerufen werden.
    /// </summary>
    static void CloseDownloadStream(DownloadState state)
    {
        // The path is read before the stream is disposed so that the temp file can still be
        // deleted afterwards.
        string path = state.Stream.Name;
        try { state.Stream.Dispose(); } catch { }
        if (state.IsTempFile)
        {
            try { File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Deletes a file or, recursively, a folder and answers with DeleteResponse; see
    /// TryDeleteSingle.
    /// </summary>
    void HandleDeleteRequest(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        ushort requestId = reader.ReadU16();
        string path = reader.ReadString16();
        SendFileOpStatus(FileChunkSubtypes.DeleteResponse, requestId, TryDeleteSingle(path));
    }

    /// <summary>
    /// Löschen mehrerer Elemente in einer Anfrage; die Antwort meldet den Gesamterfolg und
    /// listet jedes fehlgeschlagene Element mit seiner Fehlermeldung auf.
    /// </summary>
    void HandleBatchDeleteRequest(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        ushort requestId = reader.ReadU16();
        // Each path is tried on its own, so one failure does not stop the remaining deletions.
        ushort count = reader.ReadU16();
        var failures = new List<(string Path, string Message)>();
        for (int i = 0; i < count; i++)
        {
            string path = reader.ReadString16();
            string? error = TryDeleteSingle(path);
            if (error != null)
                failures.Add((path, error));
        }

        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.BatchDeleteResponse);
        writer.WriteU16(requestId);
        // Example: three paths with one missing give status 0, a count of 1, and that path with
        // its not-found message.
        writer.WriteByte(failures.Count == 0 ? (byte)1 : (byte)0);
        writer.WriteU16((ushort)failures.Count);
        foreach (var (path, error) in failures)
        {
            writer.WriteString16(path);
            writer.WriteString16(error);
        }
        Send(writer);
    }

    /// <summary>
    /// Returns null on success or the error message for the viewer. Folders are checked first and
    /// removed with all their contents.
    /// </summary>
    static string? TryDeleteSingle(string rawPath)
    {
        try
        {
            string full = Path.GetFullPath(rawPath);
            if (Directory.Exists(full))
                Directory.Delete(full, recursive: true);
            else if (File.Exists(full))
                File.Delete(full);
            else
                return "Datei oder Ordner nicht gefunden.";
            return null;
        }
        catch (Exception ex)
        {
            return DescribeError(ex);
        }
    }

    /// <summary>
    /// Renames within the same parent folder. The target is built from the source's parent and the
    /// bare new name. File.Move and Directory.Move throw if the target already exists, and
    /// DescribeError turns that into the message sent back.
    /// </summary>
    void HandleRenameRequest(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        ushort requestId = reader.ReadU16();
        string path = reader.ReadString16();
        // nur ein blanker Dateiname als Ziel annehmen - kein Verschieben über Ordnergrenzen
        string newName = Path.GetFileName(reader.ReadString16());

        string? error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                error = "Ungültiger Name.";
            }
            else
            {
                string fullPath = Path.GetFullPath(path);
                // A root path has no parent: GetDirectoryName returns null, and the rename fails
                // with this message.
                string parent = Path.GetDirectoryName(fullPath)
                    ?? throw new IOException("Kein übergeordnetes Verzeichnis.");
                string newFullPath = Path.Combine(parent, newName);
                if (Directory.Exists(fullPath))
                    Directory.Move(fullPath, newFullPath);
                else if (File.Exists(fullPath))
                    File.Move(fullPath, newFullPath);
                else
                    error = "Datei oder Ordner nicht gefunden.";
            }
        }
        catch (Exception ex)
        {
            error = DescribeError(ex);
        }

        SendFileOpStatus(FileChunkSubtypes.RenameResponse, requestId, error);
    }

    /// <summary>
    /// Creates one folder inside parentPath, named by the last component of the given name. An
    /// existing file or folder with that name is reported as an error, because
    /// Directory.CreateDirectory alone would succeed silently for an existing folder.
    /// </summary>
    void HandleMkdirRequest(byte[] data)
    {
        var reader = new FrameReader(data, 2);
        ushort requestId = reader.ReadU16();
        string parentPath = reader.ReadString16();
        string newName = Path.GetFileName(reader.ReadString16());

        string? error = null;
        try
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                error = "Ungültiger Name.";
            }
            else
            {
                string target = Path.Combine(Path.GetFullPath(parentPath), newName);
                if (Directory.Exists(target) || File.Exists(target))
                    error = "Es existiert bereits ein Eintrag mit diesem Namen.";
                else
                    Directory.CreateDirectory(target);
            }
        }
        catch (Exception ex)
        {
            error = DescribeError(ex);
        }

        SendFileOpStatus(FileChunkSubtypes.MkdirResponse, requestId, error);
    }

    /// <summary>
    /// Common reply for delete, rename and mkdir: header, echoed request id, status byte 1 for
    /// success or 0 for failure, and the message, which is empty on success.
    /// </summary>
    void SendFileOpStatus(byte subtype, ushort requestId, string? errorMessage)
    {
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(subtype);
        writer.WriteU16(requestId);
        writer.WriteByte(errorMessage == null ? (byte)1 : (byte)0);
        writer.WriteString16(errorMessage ?? string.Empty);
        Send(writer);
    }

    /// <summary>Sendet so viele Downloadfragmente, wie ins Sendefenster passen (s. HandleChunkAck).</summary>
    void PumpDownloadChunks(uint transferId)
    {
        // Downloads that have finished, been cancelled or been paused are gone from the
        // dictionary, so late ACKs end here.
        if (!_downloads.TryGetValue(transferId, out var state))
            return;
        lock (state.SyncRoot)
        {
            PumpDownloadChunksLocked(transferId, state);
        }
    }

    /// <summary>
    /// Sends chunks while the window has room and data remains, then finishes the transfer once
    /// everything has been sent and acknowledged. Example without a limit: a 1,000,000-byte file
    /// fits in 8 chunks (7 × 131,072 plus 82,496), all sent on the first call. The eighth ACK
    /// brings InFlight to 0 and triggers DownloadComplete.
    /// </summary>
    void PumpDownloadChunksLocked(uint transferId, DownloadState state)
    {
        while (state.InFlight < DownloadWindow && state.Remaining > 0)
        {
            // With a throttle backlog of a second or more, reading stops, but only while a chunk
            // is in flight. That chunk's ACK will call the pump again; with nothing in flight, no
            // ACK would come and the transfer would stall.
            if (state.InFlight > 0 && PeekThrottleBacklogMs() >= ThrottleLookaheadMs)
                break;
            // A false return means the transfer has already been ended and removed, so the loop
            // must not touch it further.
            if (!SendOneDownloadChunk(transferId, state))
                return;
        }
        // Completion needs both conditions: all bytes read and every chunk acknowledged. Queued
        // chunks count as in flight, so DownloadComplete cannot overtake them.
        if (state.Remaining == 0 && state.InFlight == 0)
        {
            _downloads.TryRemove(transferId, out _);
            CloseDownloadStream(state);
            _statusPublisher.ClearTransferProgress();
            ResetThrottleClockIfIdle();
            var complete = new FrameWriter();
            complete.WriteByte(SubstreamIds.FileChunk);
            complete.WriteByte(FileChunkSubtypes.DownloadComplete);
            complete.WriteU32(transferId);
            Send(complete);
        }
    }

    /// <summary>
    /// Liest das nächste Fragment aus dem Quell-Strom und sendet es. Verlangt die Drosselung
    /// (<see cref="ComputeThrottleDelayMs"/>) eine Wartezeit oder sind noch Sendevorgänge offen,
    /// wird das Fragment in die reihenfolgetreue Sendekette (<see cref="DownloadState.SendChain"/>)
    /// eingereiht und nach Ablauf der Wartezeit gesendet, sofern der Download dann noch aktiv ist.
    /// Liefert <c>false</c>, wenn der Download wegen eines Lesefehlers beendet wurde.
    /// Muss im SyncRoot des Zustands aufgerufen werden.
    /// </summary>
    bool SendOneDownloadChunk(uint transferId, DownloadState state)
    {
        // The buffer is capped at the remaining count, so a read never goes past the size
        // announced to the viewer; with 5,000 bytes left, for example, a 5,000-byte buffer is
        // used.
        var buffer = new byte[(int)Math.Min(ChunkSize, state.Remaining)];
        int read;
        try
        {
            // A short read is accepted: Remaining is reduced by what was actually read, and the
            // loop reads again.
            read = state.Stream.Read(buffer, 0, buffer.Length);
        }
        catch (Exception ex)
        {
            // On a read error the transfer is dropped and the viewer gets a failed status, as for
            // a source that ended early below.
            _downloads.TryRemove(transferId, out _);
            CloseDownloadStream(state);
            _statusPublisher.ClearTransferProgress();
            ResetThrottleClockIfIdle();
            _logger.LogWarning(ex,
                "Fehler beim Lesen während Download {TransferId} - Übertragung abgebrochen.", transferId);
            SendTransferStatus(transferId, ok: false, message: DescribeError(ex));
            return false;
        }
        if (read <= 0)
        {
            // Quelldatei kleiner geworden als beim Start gemeldet - Übertragung abbrechen.
            _downloads.TryRemove(transferId, out _);
            CloseDownloadStream(state);
            _statusPublisher.ClearTransferProgress();
            ResetThrottleClockIfIdle();
            _logger.LogWarning(
                "Download {TransferId} unerwartet am Dateiende (noch {Remaining} Bytes erwartet) - " +
                "Quelldatei wurde vermutlich waehrenddessen gekuerzt, Uebertragung abgebrochen.",
                transferId, state.Remaining);
            SendTransferStatus(transferId, ok: false,
                message: "Die Quelldatei hat sich waehrend der Uebertragung geaendert.");
            return false;
        }

        // Offset of this chunk in the source, sent in the V2 frame. Example: total 1,000,000
        // resumed at 300,000 gives Remaining 700,000, so the first chunk's offset is 300,000 and
        // Remaining then drops to 568,928.
        long bytesBefore = state.TotalBytes - state.Remaining;
        state.Remaining -= read;
        // The chunk counts against the window from now on, even if it is only queued for later
        // sending.
        state.InFlight++;
        _statusPublisher.SetTransferProgress(state.FileName, "download",
            state.TotalBytes, state.TotalBytes - state.Remaining, isStart: false);

        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        if (_viewerSupportsChunkOffsets)
        {
            writer.WriteByte(FileChunkSubtypes.ChunkDownloadV2);
            writer.WriteU32(transferId);
            writer.WriteU64((ulong)bytesBefore);
        }
        else
        {
            writer.WriteByte(FileChunkSubtypes.ChunkDownload);
            writer.WriteU32(transferId);
        }
        // A short last read sends only the bytes read; the range copy is skipped when the buffer
        // is full.
        writer.WriteBytes(read == buffer.Length ? buffer : buffer[..read]);

        // Called once per chunk. It reserves this chunk's slot on the shared clock even when the
        // chunk goes out right away.
        int delayMs = ComputeThrottleDelayMs(read);
        // The chunk is sent at once only if no delay is due and no earlier chunk of this download
        // is still queued; otherwise it would overtake that chunk.
        if (delayMs <= 0 && state.SendChain.IsCompleted)
        {
            Send(writer);
            return true;
        }

        // The due time is fixed now, so waiting behind earlier chunks in the chain does not add to
        // this chunk's own delay.
        long dueMs = Environment.TickCount64 + Math.Max(0, delayMs);
        // ContinueWith with an async lambda yields a Task of Task. Unwrap makes the next link of
        // the chain wait until this delay and send have actually finished, which keeps chunks in
        // order.
        state.SendChain = state.SendChain.ContinueWith(async _ =>
        {
            long remaining = dueMs - Environment.TickCount64;
            if (remaining > 0)
                await Task.Delay((int)remaining);
            // A chunk queued before a cancel, pause or failure is dropped: the id must still map
            // to this very state object, not merely to some download using the same id.
            if (_downloads.TryGetValue(transferId, out var current) && ReferenceEquals(current, state))
                Send(writer);
        }, TaskScheduler.Default).Unwrap();
        return true;
    }

    // --- Bandbreiten-Drosselung (vom Viewer gesteuert) ------------------------

    void HandleBandwidthLimit(byte[] data)
    {
        // The limit arrives as an unsigned 32-bit little-endian value at offset 2. A value of 0
        // turns throttling off, and the largest value that can be expressed is 4,294,967,295 bytes
        // per second.
        long bytesPerSec = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        Interlocked.Exchange(ref _bandwidthLimitBytesPerSec, bytesPerSec);
    }

    /// <summary>
    /// Übernimmt die vom Viewer gemeldeten Fähigkeiten. Ist Bit 0 gesetzt, werden Download-Fragmente
    /// mit ihrem Offset gesendet; sonst in der älteren Form ohne Offset. Der Wert wird bei
    /// Sitzungsende zurückgesetzt.
    /// </summary>
    void HandleFileTransferCaps(byte[] data)
    {
        uint caps = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
        _viewerSupportsChunkOffsets = (caps & 1) != 0;
    }

    /// <summary>Reserviert den Sende-Slot für <paramref name="chunkBytes"/> Bytes und liefert die Wartezeit bis dahin (s. _nextSendAllowedMs).</summary>
    int ComputeThrottleDelayMs(int chunkBytes)
    {
        // Example: with a limit of 1,000,000 bytes/s, a 131,072-byte chunk costs 131 ms. If the
        // clock is already 200 ms ahead of now, the chunk waits 200 ms and the clock moves to now
        // + 331 ms. A clock that lags behind now starts the slot at now and returns 0.
        long limit = Interlocked.Read(ref _bandwidthLimitBytesPerSec);
        if (limit <= 0)
            return 0;
        lock (_throttleLock)
        {
            long now = Environment.TickCount64;
            long slotStart = Math.Max(now, _nextSendAllowedMs);
            long costMs = (long)((double)chunkBytes / limit * 1000.0);
            _nextSendAllowedMs = slotStart + costMs;
            // The delay is capped at int.MaxValue because the queued send waits with Task.Delay,
            // which takes an int.
            return (int)Math.Min(int.MaxValue, Math.Max(0, slotStart - now));
        }
    }

    /// <summary>
    /// Noch verbleibende Drosselungs-Wartezeit für alle bereits eingereihten Sendevorgänge - ohne
    /// einen neuen Slot zu reservieren (im Gegensatz zu <see cref="ComputeThrottleDelayMs"/>,
    /// das genau einmal pro tatsächlich zu sendendem Fragment aufgerufen wird).
    /// </summary>
    long PeekThrottleBacklogMs()
    {
        lock (_throttleLock)
        {
            // Zero when the clock lies in the past, meaning nothing is waiting.
            return Math.Max(0, _nextSendAllowedMs - Environment.TickCount64);
        }
    }

    /// <summary>
    /// Acknowledges one written upload chunk; the frame carries only the transfer id.
    /// </summary>
    void SendChunkAck(uint transferId)
    {
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.ChunkAck);
        writer.WriteU32(transferId);
        Send(writer);
    }

    /// <summary>
    /// Per-transfer outcome used for uploads and for failed downloads: status byte 1 or 0, and a
    /// message that is empty on success.
    /// </summary>
    void SendTransferStatus(uint transferId, bool ok, string message)
    {
        var writer = new FrameWriter();
        writer.WriteByte(SubstreamIds.FileChunk);
        writer.WriteByte(FileChunkSubtypes.TransferStatus);
        writer.WriteU32(transferId);
        writer.WriteByte(ok ? (byte)1 : (byte)0);
        writer.WriteString16(message);
        Send(writer);
    }

    // --- Senden ---------------------------------------------------------------
    void Send(FrameWriter writer)
        => _ = _relayClient.SendBinaryAsync(writer.ToArray(), CancellationToken.None);

    /// <summary>
    /// Used when an upload fails or is cancelled: the partial file is closed and removed, and
    /// errors in either step are ignored.
    /// </summary>
    static void CloseAndDeletePartialUpload(FileStream stream)
    {
        string path = stream.Name;
        try { stream.Dispose(); } catch { }
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Turns exceptions into the German messages shown to the viewer. The not-found types derive
    /// from IOException and are matched before its arm; other IO errors pass their own message
    /// through.
    /// </summary>
    static string DescribeError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Zugriff verweigert.",
        DirectoryNotFoundException => "Pfad nicht gefunden.",
        FileNotFoundException => "Datei nicht gefunden.",
        IOException ioEx => ioEx.Message,
        _ => ex.Message,
    };

    /// <summary>
    /// Per-upload state held in the _uploads entry. TransferredBytes counts the bytes on disk,
    /// including a resume's starting offset.
    /// </summary>
    sealed class UploadState
    {
        public required FileStream Stream { get; init; }
        public required string FileName { get; init; }
        public required long TotalBytes { get; init; }
        public long TransferredBytes { get; set; }
    }

    /// <summary>
    /// Per-download state. After registration, its stream, Remaining, InFlight and SendChain are
    /// changed under SyncRoot.
    /// </summary>
    sealed class DownloadState
    {
        public required FileStream Stream { get; init; }
        public required string FileName { get; init; }
        public required long TotalBytes { get; init; }
        /// <summary>
        /// Bytes not yet read from the stream; starts at TotalBytes minus any resume offset.
        /// </summary>
        public required long Remaining { get; set; }
        /// <summary>
        /// Chunks read and either sent or queued but not yet acknowledged; the pump keeps this
        /// below DownloadWindow before reading more.
        /// </summary>
        public int InFlight { get; set; }

        /// <summary>
        /// Letzte Sendeaufgabe in der reihenfolgetreuen Sendekette (s.
        /// <see cref="FileTransferHandler.SendOneDownloadChunk"/>).
        /// </summary>
        public Task SendChain { get; set; } = Task.CompletedTask;

        /// <summary>
        /// Serialisiert Lesen aus dem Dateistrom, Fensterzählung und Schließen des Stroms
        /// für diesen Download.
        /// </summary>
        public object SyncRoot { get; } = new();

        /// <summary>Schlüssel für das Fortsetzen: Quellpfad bzw. ZIP-Schlüssel der Auswahl.</summary>
        public required string SourceKey { get; init; }
        /// <summary>
        /// True for a ZIP built in the temp folder, which is deleted when the download ends or its
        /// pause expires. False for a user's file, which is never deleted by this class.
        /// </summary>
        public required bool IsTempFile { get; init; }
    }

    /// <summary>
    /// What a resume needs for an upload: the partial file's path, plus the name and size for
    /// progress. The offset is the file's length at resume time.
    /// </summary>
    sealed class PausedUpload
    {
        public required string FullPath { get; init; }
        public required string FileName { get; init; }
        public required long TotalBytes { get; init; }
        public required DateTime ExpiresAtUtc { get; init; }
    }

    /// <summary>
    /// Resume data for a download. The viewer supplies the offset, and IsTempFile decides whether
    /// expiry or replacement deletes the file.
    /// </summary>
    sealed class PausedDownload
    {
        public required string FullPath { get; init; }
        public required string FileName { get; init; }
        public required bool IsTempFile { get; init; }
        public required DateTime ExpiresAtUtc { get; init; }
    }
}
}
