using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a double-precision floating-point array type.
/// </summary>
public class DoubleArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public double[] Value = Array.Empty<double>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.DoubleArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (double[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * sizeof(double));

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Computed once so the validation, the writes and the return value agree, e.g. 2 elements
        // give 4 + 2 * 8 = 20 bytes.
        int binaryLength = BinaryLength;

        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // Elements start right after the 4-byte element count.
        int index = startIndex + FixedLength;

        foreach (double value in Value)
        {
            // Each double takes exactly 8 bytes in little-endian order.
            LittleEndian.GetBytes(value).CopyTo(buffer, index);
            index += sizeof(double);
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
        // Size implied by the stored count, e.g. a count of 3 means 4 + 3 * 8 = 28 bytes.
        int totalLength = FixedLength + elements * sizeof(double);

        // Checked before allocating, so a count larger than the given length fails here rather
        // than during the reads.
        if (elements < 0 || elements > (length - FixedLength) / sizeof(double))
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        double[] valueArray = new double[elements];
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            valueArray[i] = LittleEndian.ToDouble(buffer, index);
            index += sizeof(double);
        }

        // Value is replaced only after all elements are read, so a failed parse keeps the previous
        // array.
        Value = valueArray;
        // Returns the bytes consumed, which can be less than the length passed in.
        return totalLength;
    }

    #endregion
}
