using System.Buffers.Binary;
using System.Text;

namespace Fernwartung.Shared;

/// <summary>
/// Liest die Felder eines Binaer-Frames nacheinander ab einer Startposition. Zahlen sind
/// Little-Endian; ein String16 ist eine U16-Laenge in UTF-8-Bytes, gefolgt von diesen Bytes.
/// </summary>
public sealed class FrameReader
{
    private readonly byte[] _data;
    private int _offset;

    public FrameReader(byte[] data, int offset)
    {
        _data = data;
        _offset = offset;
    }

    public ushort ReadU16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public uint ReadU32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public ulong ReadU64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));

    public string ReadString16()
    {
        int length = ReadU16();
        return Encoding.UTF8.GetString(Take(length));
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // A field that runs past the end of the frame throws, so a truncated frame is dropped
        // instead of being read with made-up values.
        if (count > _data.Length - _offset)
            throw new EndOfStreamException($"Frame zu kurz: {count} Bytes ab Position {_offset} erwartet, {_data.Length} vorhanden.");
        var span = _data.AsSpan(_offset, count);
        _offset += count;
        return span;
    }
}
