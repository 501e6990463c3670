using Gemstone;
using Gemstone.IO.Parsing;
using System;

namespace GSFProxyTypes;

/// <summary>
/// Represents a nullable char value.
/// </summary>
[Serializable]
public class NullableCharDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableCharDataType"/> type.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableChar;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public char? Value;

    object ISerializableDataType.DataValue 
    { 
        get => Value; 
        // Unboxing needs a boxed char or null. Any other boxed type, even an integer holding a
        // character code, throws InvalidCastException.
        set => Value = (char?)value; 
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The buffer must have room for all three bytes from startIndex before anything is
        // written, so a short buffer is rejected before any partial write.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag byte is 1 when a value is present and 0 for null. The value bytes always follow
        // at startIndex + 1.
        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // A null still fills both value bytes with zeros, so the image is always exactly
        // FixedLength bytes and carries no leftover buffer contents. For example, 'A' writes 01 41
        // 00 and null writes 00 00 00.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 1] = buffer[startIndex + 2] = 0;

        return FixedLength;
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

        // Any nonzero flag byte counts as present. When the flag is zero, the value bytes are
        // never read.
        Value = buffer[startIndex] != 0 ? LittleEndian.ToChar(buffer, startIndex + 1) : null;

        // Null and present images both consume FixedLength bytes, so a reader can step past a
        // value without looking at its flag.
        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable signed byte value.
/// </summary>
[Serializable]
public class NullableSByteDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableSByteDataType"/> type.
    /// </summary>
    public const int FixedLength = 2;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableSByte;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public sbyte? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // Only a boxed sbyte or null unboxes here. A boxed int such as 5 throws
        // InvalidCastException.
        set => Value = (sbyte?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);
        // The cast keeps the two's-complement bit pattern. For example, -1 is written as 0xFF, so
        // its image is 01 FF, while null is 00 00.
        buffer[startIndex + 1] = (byte)(Value ?? 0);

        return FixedLength;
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

        // Casting back restores the sign, so 0xFF reads as -1 again.
        Value = buffer[startIndex] != 0 ? (sbyte)buffer[startIndex + 1] : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable unsigned byte value.
/// </summary>
[Serializable]
public class NullableByteDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableByteDataType"/> type.
    /// </summary>
    public const int FixedLength = 2;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableByte;

    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public byte? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (byte?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);
        // A null also writes 0 here. Only the flag byte separates null from zero: 00 00 versus 01
        // 00.
        buffer[startIndex + 1] = Value ?? 0;

        return FixedLength;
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

        // A zero flag yields null even when the value byte is nonzero.
        Value = buffer[startIndex] != 0 ? buffer[startIndex + 1] : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable signed 16-bit integer value.
/// </summary>
[Serializable]
public class NullableInt16DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableInt16DataType"/> type.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableInt16;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public short? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // Only a boxed short or null unboxes here. A boxed int holding a small number still throws
        // InvalidCastException.
        set => Value = (short?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // Bytes go in little-endian order. For example, -2 (0xFFFE) writes 01 FE FF.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 1] = buffer[startIndex + 2] = 0;

        return FixedLength;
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

        // Both sides must use little-endian order. Reading FE FF the other way round would give a
        // different number.
        Value = buffer[startIndex] != 0 ? LittleEndian.ToInt16(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable unsigned 16-bit integer value.
/// </summary>
[Serializable]
public class NullableUInt16DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableUInt16DataType"/> type.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableUInt16;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public ushort? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ushort?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // For example, 0x1234 writes 01 34 12. Null writes three zero bytes, keeping the width
        // fixed.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 1] = buffer[startIndex + 2] = 0;

        return FixedLength;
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

        Value = buffer[startIndex] != 0 ? LittleEndian.ToUInt16(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable signed 32-bit integer value.
/// </summary>
[Serializable]
public class NullableInt32DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableInt32DataType"/> type.
    /// </summary>
    public const int FixedLength = 5;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableInt32;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public int? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (int?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // The image is 5 bytes: a flag plus 4 value bytes. For example, 1 writes 01 01 00 00 00,
        // and null writes five zeros.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 4; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        // The 4 value bytes are read only when the flag is nonzero. FixedLength is returned either
        // way.
        Value = buffer[startIndex] != 0 ? LittleEndian.ToInt32(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable unsigned 32-bit integer value.
/// </summary>
[Serializable]
public class NullableUInt32DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableUInt32DataType"/> type.
    /// </summary>
    public const int FixedLength = 5;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableUInt32;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public uint? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (uint?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // For example, uint.MaxValue writes 01 FF FF FF FF. Null zeroes all four value bytes.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 4; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        Value = buffer[startIndex] != 0 ? LittleEndian.ToUInt32(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable signed 64-bit integer value.
/// </summary>
[Serializable]
public class NullableInt64DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableInt64DataType"/> type.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableInt64;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public long? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (long?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // The image is 9 bytes: a flag plus 8 little-endian value bytes. Null zeroes all eight.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        // Null and present images both consume 9 bytes.
        Value = buffer[startIndex] != 0 ? LittleEndian.ToInt64(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable unsigned 64-bit integer value.
/// </summary>
[Serializable]
public class NullableUInt64DataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableUInt64DataType"/> type.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableUInt64;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public ulong? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ulong?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // For example, ulong.MaxValue writes 01 followed by eight FF bytes.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        Value = buffer[startIndex] != 0 ? LittleEndian.ToUInt64(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable single-precision floating-point value.
/// </summary>
[Serializable]
public class NullableSingleDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableSingleDataType"/> type.
    /// </summary>
    public const int FixedLength = 5;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableSingle;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public float? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (float?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // The raw IEEE 754 bits are copied, so NaN, infinities and negative zero round-trip
        // unchanged. For example, 1.0f writes 01 00 00 80 3F.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 4; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        // The bits are restored as stored, without rounding or normalising.
        Value = buffer[startIndex] != 0 ? LittleEndian.ToSingle(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable double-precision floating-point value.
/// </summary>
[Serializable]
public class NullableDoubleDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableDoubleDataType"/> type.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableDouble;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public double? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (double?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // For example, 1.0 writes 01 00 00 00 00 00 00 F0 3F. Null writes nine zero bytes.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        Value = buffer[startIndex] != 0 ? LittleEndian.ToDouble(buffer, startIndex + 1) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable decimal value.
/// </summary>
[Serializable]
[CLSCompliant(false)]
public class NullableDecimalDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableDecimalDataType"/> type.
    /// </summary>
    public const int FixedLength = 17;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableDecimal;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public decimal? Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (decimal?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        if (Value.HasValue)
        {
            // GetBits returns four ints: the low, middle and high words of the 96-bit integer,
            // then a flags word holding the scale and sign. For example, 1.5m gives {15, 0, 0,
            // 0x00010000}.
            int[] bits = decimal.GetBits(Value.Value);
            for (int i = 0; i < 4; i++)
            {
                // Word i goes at offset 1 + i * 4, that is at 1, 5, 9 and 13, each as 4
                // little-endian bytes. The total of 16 value bytes makes FixedLength 17.
                LittleEndian.GetBytes(bits[i]).CopyTo(buffer, startIndex + 1 + i * 4);
            }
        }
        else
        {
            for (int i = 0; i < 16; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }
        }

        return FixedLength;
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

        // A zero flag returns before the 16 value bytes are read.
        if (buffer[startIndex] == 0)
        {
            Value = null;
            return FixedLength;
        }

        int[] bits = new int[4];
        for (int i = 0; i < 4; i++)
        {
            // The words must be read in the same order they were written, with the flags word
            // last.
            bits[i] = LittleEndian.ToInt32(buffer, startIndex + 1 + i * 4);
        }

        // The scale is kept, so 1.50m comes back as 1.50m rather than 1.5m. The decimal
        // constructor checks the flags word and throws ArgumentException for a bad scale or stray
        // bits.
        Value = new decimal(bits);
        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable <see cref="DateTime"/> value.
/// </summary>
[Serializable]
public class NullableDateTimeDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableDateTimeDataType"/> type.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableDateTime;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public DateTime? Value;

    object ISerializableDataType.DataValue
    {
        get => Value; 
        set => Value = (DateTime?)value;
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        buffer.ValidateParameters(startIndex, FixedLength);

        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

        // Only Ticks is stored. The Kind of the value is not part of the image.
        if (Value.HasValue)
            LittleEndian.GetBytes(Value.Value.Ticks).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
            {
                buffer[startIndex + 1 + i] = 0;
            }

        return FixedLength;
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

        // Every parsed value has Kind Unspecified. A Utc or Local value comes back with the same
        // ticks but no Kind, which changes how ToLocalTime and ToUniversalTime treat it. Ticks
        // outside the DateTime range make the constructor throw ArgumentOutOfRangeException.
        Value = buffer[startIndex] != 0 ? new DateTime(LittleEndian.ToInt64(buffer, startIndex + 1), DateTimeKind.Unspecified) : null;

        return FixedLength;
    }
}

/// <summary>
/// Represents a nullable <see cref="string"/> value.
/// </summary>
[Serializable]
public class NullableStringDataType : ISerializableDataType
{
    /// <summary>
    /// The size of the <see cref="NullableStringDataType"/> type.
    /// </summary>
    public const int FixedLength = 1;

    /// <summary>
    /// Gets the data type of this object.
    /// </summary>
    public DataType DataType => DataType.NullableString;
    
    /// <summary>
    /// The underlying value being encapsulated.
    /// </summary>
    public string Value;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // Any object is stored as its ToString text, so a boxed 42 becomes "42". Null stays null.
        set => Value = value?.ToString();
    }

    /// <summary>
    /// Gets the length of the binary serialized image.
    /// </summary>
    /// <returns>binary length of this instance</returns>
    public int BinaryLength => Value is null ? FixedLength : 1 + 4 + System.Text.Encoding.UTF8.GetByteCount(Value);

    /// <summary>
    /// Generates a binary image of the data that can be used for the sending a serialized data packet.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image.</param>
    /// <param name="startIndex">0-based start index into the buffer that marks where the binary image should begin.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // A null string is only the single zero flag byte. Unlike the fixed-width types, its image
        // is shorter than a present value's.
        if (Value is null)
        {
            buffer.ValidateParameters(startIndex, FixedLength);
            buffer[startIndex] = 0;

            return FixedLength;
        }

        // The string is encoded once here, and data.Length is used for both the prefix and the
        // size. The prefix therefore counts bytes, not characters, because non-ASCII characters
        // take more than one byte.
        byte[] data = System.Text.Encoding.UTF8.GetBytes(Value);
        // The image is 1 flag byte, a 4-byte length and the UTF-8 bytes. For example, "héllo"
        // encodes to 6 bytes, so its image is 11 bytes.
        int length = 1 + 4 + data.Length;

        // The buffer is checked against the real image length, which can be far larger than
        // FixedLength.
        buffer.ValidateParameters(startIndex, length);

        // Sets value-exists flag
        buffer[startIndex] = 1;

        // Copy length of data as a little-endian encoded 32-bit signed integer
        LittleEndian.GetBytes(data.Length).CopyTo(buffer, startIndex + 1);

        // Copy string value
        data.CopyTo(buffer, startIndex + 1 + 4);

        // The full variable length is returned so the caller can advance past the string.
        return length;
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

        // A zero flag consumes only the one flag byte.
        if (buffer[startIndex] == 0)
        {
            Value = null;
            return FixedLength;
        }

        // The flag and the 4-byte prefix must both fit within length before the prefix is read.
        if (length < 5)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for NullableStringDataType length prefix.");

        // Parse length of data encoded as a little-endian 32-bit signed integer
        int valueLength = LittleEndian.ToInt32(buffer, startIndex + 1);

        // A negative prefix also reads as null and consumes the flag and prefix, 5 bytes in all.
        if (valueLength < 0)
        {
            Value = null;
            return 5;
        }

        int totalLength = 1 + 4 + valueLength;

        // The prefix comes from the data, so the whole image is checked against the buffer before
        // decoding. Invalid UTF-8 bytes decode to replacement characters instead of throwing.
        buffer.ValidateParameters(startIndex, totalLength);

        // Get string value
        Value = System.Text.Encoding.UTF8.GetString(buffer, startIndex + 1 + 4, valueLength);

        return totalLength;
    }
}
