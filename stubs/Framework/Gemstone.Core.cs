// Stand-in for the Gemstone common library (namespace Gemstone): the byte-order and
// buffer-range helpers that the RPC data types call. Not the library's own code.
using System.Buffers.Binary;

namespace Gemstone;

/// <summary>
/// Little-endian conversions of the primitive types.
/// </summary>
public static class LittleEndian
{
    public static byte[] GetBytes(bool value) => [(byte)(value ? 1 : 0)];
    public static byte[] GetBytes(char value) => GetBytes((ushort)value);
    public static byte[] GetBytes(short value) { byte[] b = new byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, value); return b; }
    public static byte[] GetBytes(ushort value) { byte[] b = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); return b; }
    public static byte[] GetBytes(int value) { byte[] b = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); return b; }
    public static byte[] GetBytes(uint value) { byte[] b = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); return b; }
    public static byte[] GetBytes(long value) { byte[] b = new byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, value); return b; }
    public static byte[] GetBytes(ulong value) { byte[] b = new byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); return b; }
    public static byte[] GetBytes(float value) { byte[] b = new byte[4]; BinaryPrimitives.WriteSingleLittleEndian(b, value); return b; }
    public static byte[] GetBytes(double value) { byte[] b = new byte[8]; BinaryPrimitives.WriteDoubleLittleEndian(b, value); return b; }

    public static bool ToBoolean(byte[] buffer, int startIndex) => buffer[startIndex] != 0;
    public static char ToChar(byte[] buffer, int startIndex) => (char)ToUInt16(buffer, startIndex);
    public static short ToInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(startIndex));
    public static ushort ToUInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(startIndex));
    public static int ToInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(startIndex));
    public static uint ToUInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(startIndex));
    public static long ToInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(startIndex));
    public static ulong ToUInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(startIndex));
    public static float ToSingle(byte[] buffer, int startIndex) => BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(startIndex));
    public static double ToDouble(byte[] buffer, int startIndex) => BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(startIndex));
}

/// <summary>
/// Array helpers.
/// </summary>
public static class ArrayExtensions
{
    /// <summary>
    /// Throws when <paramref name="buffer"/> is null or the range is negative or past its end.
    /// </summary>
    public static void ValidateParameters<T>(this T[]? buffer, int startIndex, int length)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegative(startIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        if (startIndex + length > buffer.Length)
            throw new ArgumentOutOfRangeException(nameof(length), $"Range {startIndex} + {length} is past the end of a {buffer.Length}-element buffer.");
    }
}
