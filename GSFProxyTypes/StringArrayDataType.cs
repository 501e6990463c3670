/*
 * Serializes a string array as a 4-byte element count followed by each string's own binary image,
 * handing every element to one reused StringDataType. Elements vary in size, so BinaryLength sums
 * the per-element lengths and GenerateBinaryImage advances by each one. ParseBinaryImage walks the
 * buffer while tracking the bytes left in the caller's range, and returns the bytes it actually
 * consumed.
 */
using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a string array type.
/// </summary>
public class StringArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Represents the fixed length of the data type.
    /// </summary>
    public const int FixedLength = 4;

    /// <summary>
    /// The internal value of the data type.
    /// </summary>
    public string[] Value = Array.Empty<string>();

    #region ISerializableDataType Implementation

    /// <inheritdoc />
    public DataType DataType => DataType.StringArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // An object that is not a string[] fails this cast with an InvalidCastException.
        set => Value = (string[])value;
    }

    /// <inheritdoc />
    public int BinaryLength
    {
        get
        {
            int length = FixedLength;
            // One instance is reused for every element, and its Value is overwritten on each pass.
            StringDataType stringDataType = new();

            foreach (string value in Value)
            {
                stringDataType.Value = value;
                length += stringDataType.BinaryLength;
            }

            return length;
        }
    }

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int binaryLength = BinaryLength;

        buffer.ValidateParameters(startIndex, binaryLength);

        // Write number of elements that follow in array
        buffer.WriteCount(startIndex, Value.Length);

        // Generate all string elements
        int index = startIndex + FixedLength;
        StringDataType stringDataType = new();

        foreach (string value in Value)
        {
            stringDataType.Value = value;
            // The length is taken before writing so that index moves past exactly this element's
            // bytes.
            int elementLength = stringDataType.BinaryLength;
            stringDataType.GenerateBinaryImage(buffer, index);
            index += elementLength;
        }

        return binaryLength;
    }

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Read number of array elements
        int elements = buffer.ReadCount(startIndex);
        int index = startIndex + FixedLength;
        int remaining = length - FixedLength;

        string[] array = new string[elements];
        StringDataType stringDataType = new();

        for (int i = 0; i < elements; i++)
        {
            // Each element needs at least its 4-byte little-endian length prefix before that
            // prefix can be read.
            if (remaining < FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes while parsing StringArrayDataType.");

            int stringLength = LittleEndian.ToInt32(buffer, index);
            // A prefix of 5 gives 9 bytes for the element, while a negative prefix counts as 0,
            // giving just the 4 prefix bytes.
            int totalLength = FixedLength + (stringLength < 0 ? 0 : stringLength);

            if (remaining < totalLength)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for string element.");

            int consumed = stringDataType.ParseBinaryImage(buffer, index, totalLength);
            array[i] = stringDataType.Value;
            index += consumed;
            remaining -= consumed;
        }

        // Value is assigned only after every element parses, so a throw partway through leaves the
        // earlier Value in place.
        Value = array;
        // The result can be less than length when trailing bytes follow the last element.
        return index - startIndex;
    }

    #endregion
}
