using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a 64-bit unsigned integer array type.
/// </summary>
public class UInt64ArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public ulong[] Value = Array.Empty<ulong>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.UInt64Array;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ulong[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * sizeof(ulong));

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Computed once so the validation, the writes and the return value all use the same size,
        // e.g. 3 elements give 4 + 3 * 8 = 28 bytes.
        int binaryLength = BinaryLength;

        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // Elements start right after the 4-byte element count.
        int index = startIndex + FixedLength;

        foreach (ulong value in Value)
        {
            // Each element takes exactly 8 bytes in little-endian order regardless of host byte
            // order.
            LittleEndian.GetBytes(value).CopyTo(buffer, index);
            index += sizeof(ulong);
        }

        return binaryLength;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // First checks only the range the caller claims to hold, before any count is read from it.
        buffer.ValidateParameters(startIndex, length);

        // At least the 4-byte count must be present; an empty array is encoded as just this count.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Read number of array elements
        int elements = buffer.ReadCount(startIndex);
        // Size implied by the stored count, e.g. a count of 2 means 4 + 2 * 8 = 20 bytes.
        int totalLength = FixedLength + elements * sizeof(ulong);

        // Checked against the given length before allocating, so a count larger than the data
        // fails here instead of during the reads.
        if (elements < 0 || elements > (length - FixedLength) / sizeof(ulong))
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        ulong[] valueArray = new ulong[elements];
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            valueArray[i] = LittleEndian.ToUInt64(buffer, index);
            index += sizeof(ulong);
        }

        // Value is replaced only after every element has been read, so a failed parse leaves the
        // previous array in place.
        Value = valueArray;
        // Returns the bytes consumed, which can be less than the length passed in.
        return totalLength;
    }

    #endregion
}
