// ReSharper disable InconsistentNaming
#pragma warning disable CS0169
#pragma warning disable IDE1006

using Gemstone;
using Gemstone.IO.Parsing;
using System;

namespace GSFProxyTypes;

/// <summary>
/// Custom exception data type for data layer calls.
/// </summary>
public class ExceptionDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Defines the total number of bytes before VariableLengthPayload for this <see cref="ExceptionDataType"/>.
    /// </summary>
    public const int FixedLength = 8;

    /// <summary>
    /// Gets the <see cref="DataType.Exception"/> data type.
    /// </summary>
    public DataType DataType => DataType.Exception;

    /// <summary>
    /// Gets or sets the actual <see cref="ExceptionDataType"/> value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => this;
        set
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value), $"Cannot set {nameof(ISerializableDataType.DataValue)} of {nameof(ExceptionDataType)} to null.");

            TypeName = ((dynamic)value).TypeName;
            ErrorMessage = ((dynamic)value).ErrorMessage;
        }
    }

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="ExceptionDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => CalcBinaryLength().length;

    #endregion

    // Fields

    /// <summary>
    /// Exception type name.
    /// </summary>
    public string TypeName = string.Empty;

    /// <summary>
    /// Exception error message.
    /// </summary>
    public string ErrorMessage = string.Empty;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Calculate <see cref="ExceptionDataType"/> binary length.
    /// </summary>
    /// <returns>Tuple of string length slots and overall length.</returns>
    private (StringDataType typeName, StringDataType errorMessage, int length) CalcBinaryLength()
    {
        StringDataType typeName = new() { Value = TypeName };
        StringDataType errorMessage = new() { Value = ErrorMessage };
        int length = typeName.BinaryLength + errorMessage.BinaryLength;

        return (typeName, errorMessage, length);
    }

    /// <summary>
    /// Generates binary image of the <see cref="ExceptionDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="ExceptionDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        (StringDataType typeName, StringDataType errorMessage, int length) = CalcBinaryLength();

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // TypeName image
        int binaryOffset = startIndex;
        length = typeName.GenerateBinaryImage(buffer, binaryOffset);
        binaryOffset += length;

        // ErrorMessage image
        length = errorMessage.GenerateBinaryImage(buffer, binaryOffset);
        binaryOffset += length;

        return binaryOffset - startIndex;
    }

    /// <summary>
    /// Parses binary image of an <see cref="ExceptionDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="ExceptionDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentException($"Insufficient data length for {nameof(ExceptionDataType)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        StringDataType typeName = new();
        StringDataType errorMessage = new();
        int binaryOffset = startIndex;

        // TypeName image
        int bytesParsed = typeName.ParseBinaryImage(buffer, binaryOffset, length);
        binaryOffset += bytesParsed;

        // ErrorMessage image
        bytesParsed = errorMessage.ParseBinaryImage(buffer, binaryOffset, length - (binaryOffset - startIndex));
        binaryOffset += bytesParsed;

        TypeName = typeName.Value;
        ErrorMessage = errorMessage.Value;

        return binaryOffset - startIndex;
    }

    #endregion
}
