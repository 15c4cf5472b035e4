/*
 * Writes values into a MemoryStream in a fixed binary form: integers as big-endian 4- or 8-byte
 * values, and strings (as UTF-8) and byte spans each preceded by their length as a big-endian
 * uint32.
 */
namespace Dravonix.Sdk.ObjectStorage.Payload;
using System.Buffers.Binary;
using System.Text;

internal static class PayloadCanonical
{
    internal static void WriteByte(MemoryStream stream, byte value) => stream.WriteByte(value);

    internal static void WriteString(MemoryStream stream, string value)
    {
        // The prefix counts UTF-8 bytes, not characters: "é" gets a prefix of 2.
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        WriteUInt32(stream, (uint)bytes.Length);
        stream.Write(bytes);
    }

    internal static void WriteBytes(MemoryStream stream, ReadOnlySpan<byte> value)
    {
        WriteUInt32(stream, (uint)value.Length);
        stream.Write(value);
    }

    internal static void WriteUInt32(MemoryStream stream, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    internal static void WriteUInt64(MemoryStream stream, ulong value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        stream.Write(bytes);
    }
}
