using System;
using Gemstone;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents the fixed-length binary structure of an RPC package that is transferred
/// along with the payload.
/// </summary>
public record RPCPackage : ISupportBinaryImage
{
    /// <summary>
    /// The size of the <see cref="RPCPackage"/> type.
    /// </summary>
    public const int FixedLength = sizeof(uint) + sizeof(ushort) + sizeof(int);
    
    /// <summary>
    /// Gets or sets the unique ID of the method call
    /// that was used to generate the data contained
    /// in this package. The ID is used to match data
    /// when responses are received by the client so
    /// that the appropriate handlers can be notified.
    /// </summary>
    public uint CallID { get; set; }

    /// <summary>
    /// Gets or sets the type ID of the data serialized
    /// within the payload.
    /// </summary>
    public ushort DataType { get; set; }

    /// <summary>
    /// Gets or sets the serialized contents of the package.
    /// </summary>
    public byte[] Payload { get; set; }

    /// <summary>
    /// Constructs a new instance of the <see cref="RPCPackage"/> with a
    /// default empty <see cref="byte"/> array payload.
    /// </summary>
    public RPCPackage()
    {
        // An empty payload keeps BinaryLength from dereferencing null. Payload must stay non-null
        // for BinaryLength and both image methods.
        Payload = [];
    }
 
    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength + Payload.Length;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The image is 10 fixed bytes plus the payload, so a 3-byte payload gives 13 bytes. The
        // length is computed once and checked before any field is written.
        int binaryLength = BinaryLength;
        buffer.ValidateParameters(startIndex, binaryLength);

        UInt32DataType callIDDataType = new() { Value = CallID };
        UInt16DataType dataTypeDataType = new() { Value = DataType };
        ByteArrayDataType payloadDataType = new() { Value = Payload };

        int index = startIndex;
        // The fields are written in the order CallID, DataType, Payload. ParseBinaryImage must
        // read them in the same order.
        index += callIDDataType.GenerateBinaryImage(buffer, index);
        index += dataTypeDataType.GenerateBinaryImage(buffer, index);
        index += payloadDataType.GenerateBinaryImage(buffer, index);

        return binaryLength;
    }

    /// <summary>
    /// Reconstructs this instance based on the given binary image.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into <paramref name="buffer"/>.</param>
    /// <param name="length">The length of the data within the given buffer.</param>
    /// <returns>The length of <see cref="ISupportBinaryImage"/> implementation.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Images shorter than the fixed part are rejected before any field is parsed.
        if (length < FixedLength)
            throw new ArgumentException($"Insufficient data length for {nameof(RPCPackage)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        UInt32DataType callIDDataType = new();
        UInt16DataType dataTypeDataType = new();
        ByteArrayDataType payloadDataType = new();

        int index = startIndex;
        index += callIDDataType.ParseBinaryImage(buffer, index, length);
        // Each later field gets only the bytes left after those already consumed. For example,
        // with length 13, DataType sees 9 bytes.
        index += dataTypeDataType.ParseBinaryImage(buffer, index, length - (index - startIndex));
        index += payloadDataType.ParseBinaryImage(buffer, index, length - (index - startIndex));

        CallID = callIDDataType.Value;
        DataType = dataTypeDataType.Value;
        Payload = payloadDataType.Value;

        // The returned length is recomputed from the parsed payload, not taken from length.
        return BinaryLength;
    }
}
