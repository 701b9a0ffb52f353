using System.Buffers.Binary;
using System.Text;

namespace Fernwartung.Shared;

/// <summary>
/// Baut einen Binaer-Frame Feld fuer Feld auf; dasselbe Format, das <see cref="FrameReader"/> liest.
/// </summary>
public sealed class FrameWriter
{
    private readonly MemoryStream _buffer = new();

    public void WriteByte(byte value) => _buffer.WriteByte(value);

    public void WriteU16(ushort value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        _buffer.Write(bytes);
    }

    public void WriteU32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        _buffer.Write(bytes);
    }

    public void WriteU64(ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
        _buffer.Write(bytes);
    }

    public void WriteString16(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The length prefix is a U16, so a longer string cannot be framed.
        if (bytes.Length > ushort.MaxValue)
            throw new ArgumentException("Text zu lang fuer ein String16-Feld.", nameof(value));
        WriteU16((ushort)bytes.Length);
        _buffer.Write(bytes);
    }

    public void WriteBytes(byte[] value) => _buffer.Write(value);

    public byte[] ToArray() => _buffer.ToArray();
}
