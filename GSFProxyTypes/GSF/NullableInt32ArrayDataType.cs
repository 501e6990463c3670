using System;
using GSF;
using GSF.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a nullable 32-bit signed integer array type.
/// </summary>
public class NullableInt32ArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public int?[] Value = Array.Empty<int?>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.NullableInt32Array;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (int?[])value;
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength + (Value.Length * NullableInt32DataType.FixedLength);

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Recomputes the same size as BinaryLength, e.g. 3 elements give 4 + 3 *
        // NullableInt32DataType.FixedLength bytes.
        int binaryLength = FixedLength + (Value.Length * NullableInt32DataType.FixedLength);

        // Checks the whole range once, so the per-element writes below are not sized again here.
        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // One instance is reused for every element; each element occupies exactly
        // NullableInt32DataType.FixedLength bytes.
        NullableInt32DataType dataType = new();
        int index = startIndex + FixedLength;

        foreach (int? value in Value)
        {
            dataType.Value = value;
            dataType.GenerateBinaryImage(buffer, index);
            // Advances by the fixed element size rather than by the element writer's return value.
            index += NullableInt32DataType.FixedLength;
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
        int totalLength = FixedLength + (elements * NullableInt32DataType.FixedLength);

        // Checked before allocating, so a count larger than the given length fails here rather
        // than in the element loop.
        if (elements < 0 || elements > (length - FixedLength) / NullableInt32DataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        int?[] array = new int?[elements];
        NullableInt32DataType dataType = new();
        int index = startIndex + FixedLength;

        for (int i = 0; i < elements; i++)
        {
            // Each element is parsed from exactly its fixed-size slot; a null is preserved through
            // the element type.
            dataType.ParseBinaryImage(buffer, index, NullableInt32DataType.FixedLength);
            array[i] = dataType.Value;
            index += NullableInt32DataType.FixedLength;
        }

        // Value is replaced only after all elements are read, so a failed parse keeps the previous
        // array.
        Value = array;
        return totalLength;
    }

    #endregion
}
