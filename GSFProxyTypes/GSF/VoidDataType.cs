using System;

namespace GSFProxyTypes
{
    /// <summary>
    /// Represents a void data type that is typically present due to missing optional argument on a function request.
    /// </summary>
    public class VoidDataType : ISerializableDataType
    {
        /// <summary>
        /// Defines fixed length of binary image. This value is <c>0</c>.
        /// </summary>
        public const int FixedLength = 0;

        /// <summary>
        /// Gets <see cref="DataType"/> as an <see cref="Enum"/> for the current <see cref="ISerializableDataType"/> instance.
        /// </summary>
        public DataType DataType => DataType.Void;

        /// <summary>
        /// Explicit implementation. The value is the instance itself, since a void argument carries
        /// no data of its own.
        /// </summary>
        object ISerializableDataType.DataValue
        {
            // Returns this rather than null, so a caller reading DataValue always gets an object.
            get => this;
            // Assignments are ignored because there is nothing to store.
            set { }
        }

        /// <summary>
        /// Returns the length required to encode this <see cref="ISupportBinaryImage"/> instance. This value is <c>0</c> as defined by <see cref="FixedLength"/>.
        /// </summary>
        public int BinaryLength => FixedLength;

        /// <summary>
        /// Encodes this <see cref="ISupportBinaryImage"/> instance into its equivalent binary image.
        /// </summary>
        /// <param name="buffer"><see cref="Array"/> of <see cref="Byte"/> to receive binary image.</param>
        /// <param name="startIndex">Start index into <paramref name="buffer"/> to start writing.</param>
        /// <returns>The length of the binary image.</returns>
        public int GenerateBinaryImage(byte[] buffer, int startIndex) => 0;

        /// <summary>
        /// Decodes this <see cref="ISupportBinaryImage"/> from the specified binary image.
        /// </summary>
        /// <param name="buffer"><see cref="Array"/> of <see cref="Byte"/> containing the binary image.</param>
        /// <param name="startIndex">Start index into <paramref name="buffer"/> to start reading.</param>
        /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
        /// <returns>The length of the decoded binary image.</returns>
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length) => 0;
    }
}
