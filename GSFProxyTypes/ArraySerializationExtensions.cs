using Gemstone;

namespace GSFProxyTypes;

/// <summary>
/// Extension methods to help serialize element counts of array-based data types.
/// </summary>
internal static class ArraySerializationExtensions
{
    /// <summary>
    /// Writes number of array elements at the given <paramref name="startIndex"/> in <paramref name="buffer"/> as little-endian.
    /// </summary>
    public static void WriteCount(this byte[] buffer, int startIndex, int count) =>
        LittleEndian.GetBytes(count).CopyTo(buffer, startIndex);

    /// <summary>
    /// Reads the number of array elements at the given <paramref name="startIndex"/> in <paramref name="buffer"/>, assumes little-endian.
    /// </summary>
    public static int ReadCount(this byte[] buffer, int startIndex) =>
        LittleEndian.ToInt32(buffer, startIndex);
}
