/*
 * Assigns each file-transfer operation its byte, the second byte of a frame on the file-chunk
 * substream; the values run from 0x01 to 0x1D without gaps.
 */
namespace Fernwartung.Shared;

/// <summary>
/// Zweites Byte eines FileChunk-Frames. Die Werte sind Teil des Protokolls mit dem Viewer und
/// muessen eindeutig bleiben.
/// </summary>
public static class FileChunkSubtypes
{
    public const byte ListRequest = 0x01;
    public const byte ListResponse = 0x02;
    /// <summary>
    /// An upload runs UploadStart, then ChunkUpload frames that are each answered by ChunkAck, then
    /// UploadComplete; the start and the completion are answered by TransferStatus.
    /// </summary>
    public const byte UploadStart = 0x03;
    public const byte ChunkUpload = 0x04;
    public const byte UploadComplete = 0x05;
    public const byte DownloadRequest = 0x06;
    public const byte DownloadResponse = 0x07;
    public const byte ChunkDownload = 0x08;
    public const byte DownloadComplete = 0x09;
    public const byte ChunkAck = 0x0A;
    public const byte TransferStatus = 0x0B;
    public const byte Cancel = 0x0C;
    public const byte DeleteRequest = 0x0D;
    public const byte DeleteResponse = 0x0E;
    public const byte RenameRequest = 0x0F;
    public const byte RenameResponse = 0x10;
    /// <summary>
    /// A zip download is answered by DownloadResponse, as a single download is.
    /// </summary>
    public const byte ZipDownloadRequest = 0x11;
    public const byte MkdirRequest = 0x12;
    public const byte MkdirResponse = 0x13;
    public const byte BatchDeleteRequest = 0x14;
    public const byte BatchDeleteResponse = 0x15;
    /// <summary>
    /// A resume request continues a transfer under a new id after the viewer has reconnected.
    /// </summary>
    public const byte UploadResume = 0x16;
    public const byte UploadResumeResponse = 0x17;
    public const byte DownloadResume = 0x18;
    public const byte DownloadResumeResponse = 0x19;
    public const byte ZipDownloadResume = 0x1A;
    public const byte BandwidthLimit = 0x1B;
    public const byte FileTransferCaps = 0x1C;
    public const byte ChunkDownloadV2 = 0x1D;
}
