/*
 * Drives each file-transfer operation end to end. Each test opens a session with StartAsync
 * against the relay from the shared RelayFixture and sends viewer frames built field by field with
 * FrameWriter. It then waits for the answer of a given subtype and checks that answer's fields,
 * the session's Files folder or its status file. An answer repeats the request id at offset 2: as
 * a U16 for list, delete, rename and mkdir, and as a U32 for transfers. Status is used to take the
 * ok flag, the text and a reader for the remaining fields.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static Fernwartung.Shared.FileChunkSubtypes;
using static Fernwartung.Shared.Tests.TransferSession;

namespace Fernwartung.Shared.Tests;

/// <summary>Datei-Uebertragung Ende zu Ende: Viewer - Relay-Ersatz - Geraet.</summary>
public class FileTransferTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// Files are sized around this value, and download chunks are expected to start at multiples of
    /// it, so it has to equal the chunk size the device sends.
    /// </summary>
    private const int ChunkSize = 128 * 1024;

    [Fact]
    public async Task List_NamesFoldersFirstThenFilesWithSizes_AndReportsAMissingFolder()
    {
        await using var s = await StartAsync(relay.Uri);
        Directory.CreateDirectory(Path.Combine(s.Files, "b-ordner"));
        Directory.CreateDirectory(Path.Combine(s.Files, "A-ordner"));
        File.WriteAllBytes(Path.Combine(s.Files, "z.txt"), new byte[3]);
        File.WriteAllBytes(Path.Combine(s.Files, "m.txt"), new byte[5]);

        // A list request is a U16 id followed by the String16 folder path.
        await s.SendAsync(ListRequest, w => { w.WriteU16(1); w.WriteString16(s.Files); });
        var frame = await s.ExpectAsync(ListResponse);
        // The answer starts with the echoed id at offset 2, right after the substream and subtype
        // bytes.
        Assert.Equal(1, new FrameReader(frame, 2).ReadU16());
        var (ok, path, rest) = Status(frame, 2);
        Assert.True(ok);
        Assert.Equal(s.Files, path);
        var entries = new List<(byte Type, ulong Size, string Name)>();
        // Each entry is a type byte, U64 size, U64 time and String16 name.
        var position = 7 + Encoding.UTF8.GetByteCount(path) + 2;
        // With a U16 id, the ok byte sits at 4 and the String16 path at 5. The U16 entry count
        // read by rest therefore starts at 7 plus the path's byte count, and the first entry
        // starts two bytes after that.
        for (var count = rest.ReadU16(); entries.Count < count;)
        {
            var entry = new FrameReader(frame, position + 1);
            var size = entry.ReadU64();
            entry.ReadU64();
            var name = entry.ReadString16();
            // The type byte is read straight from the frame, because the entry reader starts one
            // byte past it.
            entries.Add((frame[position], size, name));
            // An entry takes 1 + 8 + 8 + 2 = 19 bytes plus its name, so the 5-byte name m.txt
            // moves the position by 24.
            position += 19 + Encoding.UTF8.GetByteCount(name);
        }
        // Folders come before files, whatever the creation order, and folders report size 0.
        Assert.Equal([(1, 0, "A-ordner"), (1, 0, "b-ordner"), (0, 5, "m.txt"), (0, 3, "z.txt")], entries);

        await s.SendAsync(ListRequest, w => { w.WriteU16(2); w.WriteString16(Path.Combine(s.Files, "fehlt")); });
        var refused = Status(await s.ExpectAsync(ListResponse), 2);
        // A missing folder gives ok false, with the message in the place where the path stood.
        Assert.Equal((false, "Pfad nicht gefunden."), (refused.Ok, refused.Message));
    }

    [Fact]
    public async Task Upload_WritesTheChunksAndShowsTheTransferInTheStatusFile()
    {
        await using var s = await StartAsync(relay.Uri);
        // UploadStart is a U32 transfer id, the target folder, the file name and the U64 total
        // size.
        await s.SendAsync(UploadStart, w => { w.WriteU32(5); w.WriteString16(s.Files); w.WriteString16("bericht.bin"); w.WriteU64(6); });
        Assert.True(Status(await s.ExpectAsync(TransferStatus), 4).Ok);
        // The status file already names the transfer once the start is acknowledged, before any
        // chunk has arrived.
        var transfer = JsonNode.Parse(File.ReadAllText(s.StatusPath))!["transfer"]!;
        Assert.Equal("bericht.bin", (string?)transfer["file_name"]);
        Assert.Equal("upload", (string?)transfer["direction"]);
        Assert.Equal(6, (long)transfer["total_bytes"]!);

        // A chunk carries only the transfer id and raw bytes, with no offset; the two chunks end
        // up concatenated in the order they were sent.
        await s.SendAsync(ChunkUpload, w => { w.WriteU32(5); w.WriteBytes([1, 2, 3, 4]); });
        await s.ExpectAsync(ChunkAck);
        // transferred_bytes counts what has arrived: 4 after the first chunk of the 6 announced.
        Assert.Equal(4, (long)JsonNode.Parse(File.ReadAllText(s.StatusPath))!["transfer"]!["transferred_bytes"]!);
        await s.SendAsync(ChunkUpload, w => { w.WriteU32(5); w.WriteBytes([5, 6]); });
        await s.ExpectAsync(ChunkAck);
        await s.SendAsync(UploadComplete, w => w.WriteU32(5));
        Assert.True(Status(await s.ExpectAsync(TransferStatus), 4).Ok);

        Assert.Equal([1, 2, 3, 4, 5, 6], File.ReadAllBytes(Path.Combine(s.Files, "bericht.bin")));
        // Completing the upload sets the transfer in the status file back to null.
        Assert.Null(JsonNode.Parse(File.ReadAllText(s.StatusPath))!["transfer"]);

        // The file name has to be a plain name; .. is refused even though the folder is valid.
        await s.SendAsync(UploadStart, w => { w.WriteU32(6); w.WriteString16(s.Files); w.WriteString16(".."); w.WriteU64(1); });
        var refused = Status(await s.ExpectAsync(TransferStatus), 4);
        Assert.Equal((false, "Ungültiger Dateiname."), (refused.Ok, refused.Message));
    }

    [Fact]
    public async Task Download_ArrivesWholeInAcknowledgedChunks_WithOffsetsOnceTheViewerSupportsThem()
    {
        await using var s = await StartAsync(relay.Uri);
        // Two full chunks plus 1000 bytes, so the last chunk is a partial one.
        var content = RandomNumberGenerator.GetBytes(2 * ChunkSize + 1000);
        var path = Path.Combine(s.Files, "gross.bin");
        File.WriteAllBytes(path, content);

        // DownloadRequest is a U32 id and the full file path; after the status, the answer gives
        // the U64 size and the bare file name.
        await s.SendAsync(DownloadRequest, w => { w.WriteU32(1); w.WriteString16(path); });
        var (ok, _, after) = Status(await s.ExpectAsync(DownloadResponse), 4);
        Assert.True(ok);
        Assert.Equal((ulong)content.Length, after.ReadU64());
        Assert.Equal("gross.bin", after.ReadString16());
        Assert.Equal(content, await s.ReceiveDownloadAsync(1));

        // After FileTransferCaps with value 1, the chunks of the next download carry their start
        // offset, which is collected into offsets.
        await s.SendAsync(FileTransferCaps, w => w.WriteU32(1));
        await s.SendAsync(DownloadRequest, w => { w.WriteU32(2); w.WriteString16(path); });
        await s.ExpectAsync(DownloadResponse);
        var offsets = new List<ulong>();
        Assert.Equal(content, await s.ReceiveDownloadAsync(2, offsets));
        // Offsets are 0, 131072 and 262144, one per chunk; the last chunk covers the final 1000
        // bytes.
        Assert.Equal([0UL, ChunkSize, 2 * ChunkSize], offsets);
    }

    [Fact]
    public async Task ZipDownload_PacksFoldersUnderTheirNameAndRefusesAnEmptySelection()
    {
        await using var s = await StartAsync(relay.Uri);
        // The parent of akten/alt is akten, so folder holds a subfolder as well as a file of its
        // own.
        var folder = Directory.CreateDirectory(Path.Combine(s.Files, "akten", "alt")).Parent!.FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "A");
        File.WriteAllText(Path.Combine(folder, "alt", "b.txt"), "B");
        var file = Path.Combine(s.Files, "c.txt");
        File.WriteAllText(file, "C");

        // The request is a U32 id, a U16 count of selected paths, then each path; the answer is a
        // DownloadResponse, like that of a single download.
        await s.SendAsync(ZipDownloadRequest, w => { w.WriteU32(3); w.WriteU16(2); w.WriteString16(folder); w.WriteString16(file); });
        var (ok, _, after) = Status(await s.ExpectAsync(DownloadResponse), 4);
        Assert.True(ok);
        after.ReadU64();
        // The U64 size is skipped; the offered name ends in .zip.
        Assert.EndsWith(".zip", after.ReadString16());
        using var zip = new ZipArchive(new MemoryStream(await s.ReceiveDownloadAsync(3)));
        // Entries are sorted before the comparison, so the archive's own order does not matter. A
        // folder is packed under its own name with forward slashes, and a single file sits at the
        // root.
        Assert.Equal(["akten/a.txt", "akten/alt/b.txt", "c.txt"], zip.Entries.Select(e => e.FullName).Order());
        Assert.Equal("B", new StreamReader(zip.GetEntry("akten/alt/b.txt")!.Open()).ReadToEnd());

        await s.SendAsync(ZipDownloadRequest, w => { w.WriteU32(4); w.WriteU16(0); });
        var refused = Status(await s.ExpectAsync(DownloadResponse), 4);
        Assert.Equal((false, "Keine Auswahl."), (refused.Ok, refused.Message));
    }

    [Fact]
    public async Task DeleteAndBatchDelete_RemoveFilesAndFolders_AndReportAMissingPath()
    {
        await using var s = await StartAsync(relay.Uri);
        var single = Path.Combine(s.Files, "eins.txt");
        var second = Path.Combine(s.Files, "zwei.txt");
        // folder holds an empty subfolder, so deleting it means removing a folder that has
        // content.
        var folder = Directory.CreateDirectory(Path.Combine(s.Files, "ordner", "innen")).Parent!.FullName;
        var missing = Path.Combine(s.Files, "fehlt.txt");
        File.WriteAllText(single, "1");
        File.WriteAllText(second, "2");

        // Delete takes a U16 id and one path; the batch form below is a U16 id, a U16 count and
        // then the paths.
        await s.SendAsync(DeleteRequest, w => { w.WriteU16(1); w.WriteString16(single); });
        Assert.True(Status(await s.ExpectAsync(DeleteResponse), 2).Ok);
        await s.SendAsync(BatchDeleteRequest, w =>
        {
            w.WriteU16(2);
            w.WriteU16(3);
            w.WriteString16(second);
            w.WriteString16(missing);
            w.WriteString16(folder);
        });
        var frame = await s.ExpectAsync(BatchDeleteResponse);
        // Byte 4, which is the ok byte in the other answers, is 0 here while one of the three
        // paths failed; the failure list starts right after it, at 5.
        Assert.Equal(0, frame[4]);
        var failures = new FrameReader(frame, 5);
        // Each failure is its path followed by its message.
        Assert.Equal(1, failures.ReadU16());
        Assert.Equal(missing, failures.ReadString16());
        Assert.Equal("Datei oder Ordner nicht gefunden.", failures.ReadString16());
        // The second file and the folder are gone as well, so the one failure did not stop the
        // rest of the batch.
        Assert.Empty(Directory.EnumerateFileSystemEntries(s.Files));
    }

    [Fact]
    public async Task RenameAndNewFolder_ChangeTheFolder_AndAnExistingNameIsRefused()
    {
        await using var s = await StartAsync(relay.Uri);
        File.WriteAllText(Path.Combine(s.Files, "alt.txt"), "x");

        // Rename takes the full old path but only the new name, which stays in the same folder.
        await s.SendAsync(RenameRequest, w => { w.WriteU16(1); w.WriteString16(Path.Combine(s.Files, "alt.txt")); w.WriteString16("neu.txt"); });
        Assert.True(Status(await s.ExpectAsync(RenameResponse), 2).Ok);
        Assert.Equal("x", File.ReadAllText(Path.Combine(s.Files, "neu.txt")));
        Assert.False(File.Exists(Path.Combine(s.Files, "alt.txt")));

        await s.SendAsync(MkdirRequest, w => { w.WriteU16(2); w.WriteString16(s.Files); w.WriteString16("Projekte"); });
        Assert.True(Status(await s.ExpectAsync(MkdirResponse), 2).Ok);
        Assert.True(Directory.Exists(Path.Combine(s.Files, "Projekte")));
        // neu.txt is now a file, so creating a folder with that name is refused.
        await s.SendAsync(MkdirRequest, w => { w.WriteU16(3); w.WriteString16(s.Files); w.WriteString16("neu.txt"); });
        var refused = Status(await s.ExpectAsync(MkdirResponse), 2);
        Assert.Equal((false, "Es existiert bereits ein Eintrag mit diesem Namen."), (refused.Ok, refused.Message));
    }

    [Fact]
    public async Task Cancel_DeletesThePartialUpload()
    {
        await using var s = await StartAsync(relay.Uri);
        await s.SendAsync(UploadStart, w => { w.WriteU32(9); w.WriteString16(s.Files); w.WriteString16("halb.bin"); w.WriteU64(10); });
        await s.ExpectAsync(TransferStatus);
        // After one acknowledged chunk the partial file exists on disk, so the later check shows
        // that Cancel removed it.
        await s.SendAsync(ChunkUpload, w => { w.WriteU32(9); w.WriteBytes([1, 2, 3]); });
        await s.ExpectAsync(ChunkAck);
        Assert.True(File.Exists(Path.Combine(s.Files, "halb.bin")));

        await s.SendAsync(Cancel, w => w.WriteU32(9));
        // Frames are handled in order, so the answer to a later request follows the cancel.
        await s.SendAsync(ListRequest, w => { w.WriteU16(1); w.WriteString16(s.Files); });
        await s.ExpectAsync(ListResponse);
        Assert.False(File.Exists(Path.Combine(s.Files, "halb.bin")));
    }

    [Fact]
    public async Task Resume_ContinuesAnUploadAndADownloadForTheNextViewer()
    {
        await using var s = await StartAsync(relay.Uri);
        var source = Path.Combine(s.Files, "quelle.bin");
        var content = RandomNumberGenerator.GetBytes(2 * ChunkSize + 10);
        File.WriteAllBytes(source, content);
        // An upload of 5 announced bytes is left after 3 of them, and a download is opened, before
        // the viewer goes away.
        await s.SendAsync(UploadStart, w => { w.WriteU32(1); w.WriteString16(s.Files); w.WriteString16("ziel.bin"); w.WriteU64(5); });
        await s.ExpectAsync(TransferStatus);
        await s.SendAsync(ChunkUpload, w => { w.WriteU32(1); w.WriteBytes([1, 2, 3]); });
        await s.ExpectAsync(ChunkAck);
        await s.SendAsync(DownloadRequest, w => { w.WriteU32(2); w.WriteString16(source); });
        await s.ExpectAsync(DownloadResponse);

        // The resume requests below come from a new viewer connection.
        await s.DropViewerAsync();
        await s.ConnectViewerAsync();

        // UploadResume names the folder and file instead of the old id and carries a fresh id, 3;
        // the answer gives the byte count already written, here 3.
        await s.SendAsync(UploadResume, w => { w.WriteU32(3); w.WriteString16(s.Files); w.WriteString16("ziel.bin"); });
        var (resumed, _, offset) = Status(await s.ExpectAsync(UploadResumeResponse), 4);
        Assert.True(resumed);
        Assert.Equal(3UL, offset.ReadU64());
        // The remaining 2 bytes go under the new id, and the file completes at 5 bytes.
        await s.SendAsync(ChunkUpload, w => { w.WriteU32(3); w.WriteBytes([4, 5]); });
        await s.ExpectAsync(ChunkAck);
        await s.SendAsync(UploadComplete, w => w.WriteU32(3));
        Assert.True(Status(await s.ExpectAsync(TransferStatus), 4).Ok);
        Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(Path.Combine(s.Files, "ziel.bin")));

        // DownloadResume is the new id, the U64 offset to start at, then the path; the answer
        // repeats the total size and that offset.
        await s.SendAsync(DownloadResume, w => { w.WriteU32(4); w.WriteU64(ChunkSize); w.WriteString16(source); });
        var (ok, _, after) = Status(await s.ExpectAsync(DownloadResumeResponse), 4);
        Assert.True(ok);
        Assert.Equal((ulong)content.Length, after.ReadU64());
        Assert.Equal((ulong)ChunkSize, after.ReadU64());
        // Only the bytes from the offset on arrive: ChunkSize + 10 of them.
        Assert.Equal(content[ChunkSize..], await s.ReceiveDownloadAsync(4));
    }

    [Fact]
    public async Task BandwidthLimit_SpreadsTheChunksOverTime()
    {
        await using var s = await StartAsync(relay.Uri);
        var path = Path.Combine(s.Files, "gedrosselt.bin");
        // One byte past two full chunks puts the total just over one second's allowance at the
        // limit below.
        File.WriteAllBytes(path, new byte[2 * ChunkSize + 1]);
        const int limit = 2 * ChunkSize;

        // The limit is sent before the request, so it applies to this download.
        await s.SendAsync(BandwidthLimit, w => w.WriteU32(limit));
        var watch = Stopwatch.StartNew();
        await s.SendAsync(DownloadRequest, w => { w.WriteU32(1); w.WriteString16(path); });
        await s.ExpectAsync(DownloadResponse);
        await s.ReceiveDownloadAsync(1);

        // 2 x 128 KiB + 1 byte at 256 KiB/s; allowing for the millisecond clock the handler books slots on.
        Assert.True(watch.ElapsedMilliseconds >= 990, $"nach {watch.ElapsedMilliseconds} ms fertig");
    }

    [Fact]
    public async Task Disabled_AnswersNothing_AndATruncatedFrameIsDropped()
    {
        await using var s = await StartAsync(relay.Uri);
        // With Enabled false, the request gets no answer at all, not even a refusal.
        s.Handler.Enabled = false;
        await s.SendAsync(ListRequest, w => { w.WriteU16(1); w.WriteString16(s.Files); });
        Assert.True(await s.NothingArrivesAsync(TimeSpan.FromMilliseconds(500)));

        s.Handler.Enabled = true;
        // This frame ends after the id, so reading its path fails and it is dropped without an
        // answer.
        await s.SendAsync(ListRequest, w => w.WriteU16(2));
        await s.SendAsync(ListRequest, w => { w.WriteU16(3); w.WriteString16(s.Files); });
        // The first answer after re-enabling carries id 3, so the truncated request 2 got no
        // answer and the handler went on working.
        Assert.Equal(3, new FrameReader(await s.ExpectAsync(ListResponse), 2).ReadU16());
    }
}
