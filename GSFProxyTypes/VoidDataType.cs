using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a void result.
/// </summary>
public class VoidDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Gets the <see cref="DataType"/> of this <see cref="VoidDataType"/>.
    /// </summary>
    public DataType DataType => DataType.Void;

    /// <summary>
    /// Returns the instance itself, so readers of the value get a non-null object even though there
    /// is nothing to carry. It has zero length on the wire.
    /// </summary>
    object ISerializableDataType.DataValue 
    { 
        get => this;
        // Assignments are ignored because a void result holds no value to update.
        set { }
    }

    /// <summary>
    /// Specifies the fixed length of this <see cref="VoidDataType"/>.
    /// </summary>
    public const int FixedLength = 0;

    /// <summary>
    /// Gets the length of the binary image produced by calling the <see cref="GenerateBinaryImage"/> function.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the <see cref="VoidDataType"/>.
    /// </summary>
    /// <param name="buffer">Destination buffer used to save result of <see cref="VoidDataType"/> data.</param>
    /// <param name="startIndex">Destination <paramref name="buffer"/> startIndex to write result of <see cref="VoidDataType"/> generation.</param>
    /// <returns>Length of valid data written to <paramref name="buffer"/>.</returns>
    /// <remarks>
    /// Buffer must have at least have 0 bytes of <see cref="FixedLength"/>, i.e., <c>startIndex + count</c>
    /// should be &lt;= <c><paramref name="buffer"/>.Length</c>. Use length of result to determine actual
    /// length of binary image data.
    /// </remarks>
    public int GenerateBinaryImage(byte[] buffer, int startIndex) => FixedLength;

    /// <summary>
    /// Parses a binary image of the <see cref="VoidDataType"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse <see cref="VoidDataType"/>.</param>
    /// <param name="startIndex">Position in <paramref name="buffer"/> to start parsing for the <see cref="VoidDataType"/>.</param>
    /// <param name="length">Maximum length of valid data from <paramref name="startIndex"/> in <paramref name="buffer"/>.</param>
    /// <returns>The number of bytes used for initialization of this <see cref="VoidDataType"/>.</returns>
    /// <remarks>
    /// Source buffer must have at least 0 bytes of <see cref="FixedLength"/> from <paramref name="startIndex"/>, i.e.,
    /// <c>startIndex + <see cref="FixedLength"/> - 1</c> &lt;= <c><paramref name="buffer"/>.Length - <paramref name="startIndex"/></c>.
    /// <paramref name="length"/> must be <c>>= FixedLength</c>. Use return value to determine how many bytes 
    /// were used to parse <see cref="VoidDataType"/>.
    /// </remarks>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) => FixedLength;
}
