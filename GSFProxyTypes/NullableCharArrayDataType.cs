using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a nullable character array type.
/// </summary>
public class NullableCharArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public char?[] Value = Array.Empty<char?>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.NullableCharArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (char?[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * NullableCharDataType.FixedLength);

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Recomputes the same size as BinaryLength, e.g. 3 elements give 4 + 3 *
        // NullableCharDataType.FixedLength bytes.
        int binaryLength = FixedLength + (Value.Length * NullableCharDataType.FixedLength);

        // Checks the whole range once, so the per-element writes below are not sized again here.
        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // One instance is reused for every element; each element occupies exactly
        // NullableCharDataType.FixedLength bytes.
        NullableCharDataType dataType = new();
        int index = startIndex + FixedLength;

        foreach (char? value in Value)
        {
            dataType.Value = value;
            dataType.GenerateBinaryImage(buffer, index);
            // Advances by the fixed element size rather than by the element writer's return value.
            index += NullableCharDataType.FixedLength;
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
        // Size implied by the stored count, which can be less than the length passed in.
        int totalLength = FixedLength + (elements * NullableCharDataType.FixedLength);

        // Checked before allocating, so a count larger than the given length fails here rather
        // than in the element loop.
        if (elements < 0 || elements > (length - FixedLength) / NullableCharDataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        char?[] array = new char?[elements];
        NullableCharDataType dataType = new();
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            // Each element is parsed from exactly its fixed-size slot; a null is preserved through
            // the element type.
            dataType.ParseBinaryImage(buffer, index, NullableCharDataType.FixedLength);
            array[i] = dataType.Value;
            index += NullableCharDataType.FixedLength;
        }

        // Value is replaced only after all elements are read, so a failed parse keeps the previous
        // array.
        Value = array;
        return totalLength;
    }

    #endregion
}
