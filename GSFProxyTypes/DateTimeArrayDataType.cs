using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a date and time array type.
/// </summary>
public class DateTimeArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public DateTime[] Value = Array.Empty<DateTime>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.DateTimeArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (DateTime[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * sizeof(long));

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Each DateTime is stored as its 8-byte tick count, so 3 elements give 4 + 3 * 8 = 28
        // bytes.
        int binaryLength = BinaryLength;

        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // Elements start right after the 4-byte element count.
        int index = startIndex + FixedLength;

        foreach (DateTime value in Value)
        {
            // Only Ticks is written; the Kind of each value is not stored and does not survive a
            // round trip.
            LittleEndian.GetBytes(value.Ticks).CopyTo(buffer, index);
            index += sizeof(long);
        }

        return binaryLength;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // First checks only the range the caller claims to hold, before any count is read from it.
        buffer.ValidateParameters(startIndex, length);

        // At least the 4-byte count must be present; an empty array is just this count.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Read number of array elements
        int elements = buffer.ReadCount(startIndex);
        // Size implied by the stored count, e.g. a count of 2 means 4 + 2 * 8 = 20 bytes.
        int totalLength = FixedLength + elements * sizeof(long);

        // Checked before allocating, so a count larger than the given length fails here rather
        // than during the reads.
        if (elements < 0 || elements > (length - FixedLength) / sizeof(long))
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        DateTime[] valueArray = new DateTime[elements];
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            long ticks = LittleEndian.ToInt64(buffer, index);
            index += sizeof(long);

            // Every value comes back as Unspecified, since no Kind is stored; a tick count out of
            // DateTime range throws here.
            valueArray[i] = new DateTime(ticks, DateTimeKind.Unspecified);
        }

        // Value is replaced only after all elements are read, so a failed parse keeps the previous
        // array.
        Value = valueArray;
        return totalLength;
    }

    #endregion
}
