// ReSharper disable InconsistentNaming
#pragma warning disable CS0169
#pragma warning disable IDE1006

using Gemstone;
using Gemstone.IO.Parsing;
using System;

namespace GSFProxyTypes;

/// <summary>
/// Custom type implementation for TSF action calls.
/// </summary>
public class TSFActionDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Defines the total number of bytes before VariableLengthPayload for this <see cref="TSFActionDataType"/>.
    /// </summary>
    public const int FixedLength = 8;

    /// <summary>
    /// Gets the <see cref="DataType.TSFAction"/> data type.
    /// </summary>
    public DataType DataType => DataType.TSFAction;

    /// <summary>
    /// Gets or sets the actual <see cref="TSFActionDataType"/> value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => this;
        set
        {
            if (value is null)
                throw new ArgumentNullException(nameof(value), $"Cannot set {nameof(ISerializableDataType.DataValue)} of {nameof(TSFActionDataType)} to null.");

            Action = ((dynamic)value).Action;
            Parameters = ((dynamic)value).Parameters;
        }
    }

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="TSFActionDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => CalcBinaryLength().length;

    #endregion

    // Fields

    /// <summary>
    /// Action for TSF to perform.
    /// </summary>
    public string Action = string.Empty;

    /// <summary>
    /// Parameters for the action.
    /// </summary>
    public string[] Parameters = [];

    #region [ Binary Image Functions ]

    /// <summary>
    /// Calculate <see cref="TSFActionDataType"/> binary length.
    /// </summary>
    /// <returns>Tuple of header string and parameters string array slots and overall length.</returns>
    private (StringDataType action, StringArrayDataType parameters, int length) CalcBinaryLength()
    {
        StringDataType action = new() { Value = Action };
        StringArrayDataType parameters = new() { Value = Parameters };
        int length = action.BinaryLength + parameters.BinaryLength;

        return (action, parameters, length);
    }

    /// <summary>
    /// Generates binary image of the <see cref="TSFActionDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="TSFActionDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        (StringDataType action, StringArrayDataType parameters, int length) = CalcBinaryLength();

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Action image
        int binaryOffset = startIndex;
        length = action.GenerateBinaryImage(buffer, binaryOffset);
        binaryOffset += length;

        // Parameters image
        length = parameters.GenerateBinaryImage(buffer, binaryOffset);
        binaryOffset += length;

        return binaryOffset - startIndex;
    }

    /// <summary>
    /// Parses binary image of an <see cref="TSFActionDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="TSFActionDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentException($"Insufficient data length for {nameof(TSFActionDataType)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        StringDataType action = new();
        StringArrayDataType parameters = new();
        int binaryOffset = startIndex;

        // Action image
        int bytesParsed = action.ParseBinaryImage(buffer, binaryOffset, length);
        binaryOffset += bytesParsed;

        // Parameters image
        bytesParsed = parameters.ParseBinaryImage(buffer, binaryOffset, length - (binaryOffset - startIndex));
        binaryOffset += bytesParsed;

        Action = action.Value;
        Parameters = parameters.Value;

        return binaryOffset - startIndex;
    }

    #endregion
}
