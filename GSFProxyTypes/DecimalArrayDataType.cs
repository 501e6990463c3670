using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a decimal-precision floating-point array type.
/// </summary>
public class DecimalArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public decimal[] Value = Array.Empty<decimal>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.DecimalArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (decimal[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * (4 * sizeof(int)));

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Each decimal takes 16 bytes, so 2 elements give 4 + 2 * 16 = 36 bytes.
        int binaryLength = BinaryLength;

        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // Elements start right after the 4-byte element count.
        int index = startIndex + FixedLength;

        foreach (decimal value in Value)
        {
            // decimal.GetBits returns four 32-bit parts: three for the 96-bit integer and one for
            // the scale and sign.
            int[] bits = decimal.GetBits(value);

            // The four parts are written in GetBits order, which the parser must read back in the
            // same order.
            for (int i = 0; i < 4; i++)
            {
                LittleEndian.GetBytes(bits[i]).CopyTo(buffer, index);
                index += sizeof(int);
            }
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
        // Size implied by the stored count, e.g. a count of 2 means 4 + 2 * 16 = 36 bytes.
        int totalLength = FixedLength + elements * (4 * sizeof(int));

        // Checked before allocating, so a count larger than the given length fails here rather
        // than during the reads.
        if (elements < 0 || elements > (length - FixedLength) / (4 * sizeof(int)))
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        decimal[] valueArray = new decimal[elements];
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            // A fresh array per element, since the decimal constructor takes all four parts at
            // once.
            int[] bits = new int[4];

            for (int j = 0; j < 4; j++)
            {
                bits[j] = LittleEndian.ToInt32(buffer, index);
                index += sizeof(int);
            }

            // The decimal constructor throws ArgumentException if the scale and sign part is not a
            // valid decimal flags value.
            valueArray[i] = new decimal(bits);
        }

        // Value is replaced only after all elements are read, so a failed parse keeps the previous
        // array.
        Value = valueArray;
        return totalLength;
    }

    #endregion
}
