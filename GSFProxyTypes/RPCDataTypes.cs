using Gemstone;
using System;

namespace GSFProxyTypes;

/// <summary>
/// Custom data type for boolean arrays.
/// </summary>
public class BooleanArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="BooleanArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.BooleanArray"/> data type.
    /// </summary>
    public DataType DataType => DataType.BooleanArray;

    /// <summary>
    /// Gets or sets the actual <see cref="bool"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (bool[])value;
    }

    /// <summary>
    /// The actual <see cref="bool"/> array value.
    /// </summary>
    public bool[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="BooleanArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="BooleanArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="BooleanArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);

        // Write array elements
        int bufferIndex = startIndex + FixedLength;

        foreach (bool val in Value)
            buffer[bufferIndex++] = (byte)(val ? 1 : 0);

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="BooleanArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="BooleanArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for count prefix.");

        // Read array length
        int count = buffer.ReadCount(startIndex);

        int totalLength = FixedLength + count; // only 1 byte per bool
        if (count < 0 || count > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        bool[] val = new bool[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
            val[i] = buffer[bufferIndex++] != 0;

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for char arrays.
/// </summary>
public class CharArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="CharArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.CharArray"/> data type.
    /// </summary>
    public DataType DataType => DataType.CharArray;

    /// <summary>
    /// Gets or sets the actual <see cref="char"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (char[])value;
    }

    /// <summary>
    /// The actual <see cref="char"/> array value.
    /// </summary>
    public char[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="CharArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 2;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="CharArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="CharArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);

        // Write array elements
        int bufferIndex = startIndex + FixedLength;

        foreach (char val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 2;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="CharArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="CharArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 2; // 2 bytes per char
        if (count < 0 || count > (length - FixedLength) / 2)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        char[] val = new char[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToChar(buffer, bufferIndex);
            bufferIndex += 2;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for sbyte arrays.
/// </summary>
public class SByteArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="SByteArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets or sets the actual <see cref="sbyte"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (sbyte[])value;
    }

    /// <summary>
    /// Gets the <see cref="DataType.SByteArray"/> data type.
    /// </summary>
    public DataType DataType => DataType.SByteArray;

    /// <summary>
    /// The actual <see cref="sbyte"/> array value.
    /// </summary>
    public sbyte[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="SByteArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="SByteArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="SByteArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (sbyte val in Value)
            buffer[bufferIndex++] = (byte)val;

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="SByteArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="SByteArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Read array length
        int count = buffer.ReadCount(startIndex);

        int totalLength = FixedLength + count; // 1 byte per sbyte
        if (count < 0 || count > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        sbyte[] val = new sbyte[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
            val[i] = (sbyte)buffer[bufferIndex++];

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for byte arrays.
/// </summary>
public class ByteArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="ByteArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.ByteArray"/> data type.
    /// </summary>
    public DataType DataType => DataType.ByteArray;

    /// <summary>
    /// Gets or sets the actual <see cref="byte"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (byte[])value;
    }

    /// <summary>
    /// The actual <see cref="byte"/> array value.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public byte[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="ByteArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="ByteArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="ByteArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = Value.Length;
        int totalLength = FixedLength + length;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, totalLength);

        // Write array length
        buffer.WriteCount(startIndex, length);

        // Write array bytes
        Array.Copy(Value, 0, buffer, startIndex + FixedLength, length);

        return totalLength;
    }

    /// <summary>
    /// Parses binary image of an <see cref="ByteArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="ByteArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Read array length
        int count = buffer.ReadCount(startIndex);

        int totalLength = FixedLength + count; // 1 byte per byte
        if (count < 0 || count > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        byte[] val = new byte[count];

        // Read array values
        Array.Copy(buffer, startIndex + FixedLength, val, 0, count);

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for short arrays.
/// </summary>
public class Int16ArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="Int16ArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.Int16Array"/> data type.
    /// </summary>
    public DataType DataType => DataType.Int16Array;

    /// <summary>
    /// Gets or sets the actual <see cref="short"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (short[])value;
    }

    /// <summary>
    /// The actual <see cref="short"/> array value.
    /// </summary>
    public short[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="Int16ArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 2;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="Int16ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="Int16ArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (short val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 2;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="Int16ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="Int16ArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 2; // 2 bytes per short
        if (count < 0 || count > (length - FixedLength) / 2)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        short[] val = new short[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToInt16(buffer, bufferIndex);
            bufferIndex += 2;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for ushort arrays.
/// </summary>
public class UInt16ArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="UInt16ArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.UInt16Array"/> data type.
    /// </summary>
    public DataType DataType => DataType.UInt16Array;

    /// <summary>
    /// Gets or sets the actual <see cref="ushort"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ushort[])value;
    }

    /// <summary>
    /// The actual <see cref="ushort"/> array value.
    /// </summary>
    public ushort[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="UInt16ArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 2;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="UInt16ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="UInt16ArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (ushort val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 2;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="UInt16ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="UInt16ArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 2; // 2 bytes per short
        if (count < 0 || count > (length - FixedLength) / 2)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        ushort[] val = new ushort[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToUInt16(buffer, bufferIndex);
            bufferIndex += 2;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for int arrays.
/// </summary>
public class Int32ArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="Int32ArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets or sets the actual <see cref="int"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (int[])value;
    }

    /// <summary>
    /// Gets the <see cref="DataType.Int32Array"/> data type.
    /// </summary>
    public DataType DataType => DataType.Int32Array;

    /// <summary>
    /// The actual <see cref="int"/> array value.
    /// </summary>
    public int[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="Int32ArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 4;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="Int32ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="Int32ArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (int val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 4;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="Int32ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="Int32ArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 4;
        if (count < 0 || count > (length - FixedLength) / 4)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        int[] val = new int[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToInt32(buffer, bufferIndex);
            bufferIndex += 4;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for uint arrays.
/// </summary>
public class UInt32ArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="UInt32ArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.UInt32Array"/> data type.
    /// </summary>
    public DataType DataType => DataType.UInt32Array;

    /// <summary>
    /// Gets or sets the actual <see cref="uint"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (uint[])value;
    }

    /// <summary>
    /// The actual <see cref="uint"/> array value.
    /// </summary>
    public uint[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="UInt32ArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 4;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="UInt32ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="UInt32ArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (uint val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 4;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="UInt32ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="UInt32ArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 4;
        if (count < 0 || count > (length - FixedLength) / 4)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        uint[] val = new uint[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToUInt32(buffer, bufferIndex);
            bufferIndex += 4;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}

/// <summary>
/// Custom data type for long arrays.
/// </summary>
public class Int64ArrayDataType : ISerializableDataType
{
    #region [ Members ]

    // Constants

    /// <summary>
    /// Minimum fixed length of <see cref="Int64ArrayDataType"/> with empty <see cref="Value"/>, i.e., 4 bytes for element length.
    /// </summary>
    public const int FixedLength = 4;

    #endregion

    // Fields

    /// <summary>
    /// Gets the <see cref="DataType.Int64Array"/> data type.
    /// </summary>
    public DataType DataType => DataType.Int64Array;

    /// <summary>
    /// Gets or sets the actual <see cref="long"/> array value for this implementation of <see cref="ISerializableDataType"/>.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (long[])value;
    }

    /// <summary>
    /// The actual <see cref="long"/> array value.
    /// </summary>
    public long[] Value = [];

    /// <summary>
    /// Gets the actual binary length required to expose the entire <see cref="Int64ArrayDataType"/> instance as a binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * 8;

    #region [ Binary Image Functions ]

    /// <summary>
    /// Generates binary image of the <see cref="Int64ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer used to generate binary image.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin generation.</param>
    /// <returns>Binary length of the generated <see cref="Int64ArrayDataType"/> image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate buffer space
        buffer.ValidateParameters(startIndex, length);

        // Write array length
        buffer.WriteCount(startIndex, Value.Length);
        int bufferIndex = startIndex + FixedLength;

        foreach (long val in Value)
        {
            LittleEndian.GetBytes(val).CopyTo(buffer, bufferIndex);
            bufferIndex += 8;
        }

        return length;
    }

    /// <summary>
    /// Parses binary image of an <see cref="Int64ArrayDataType"/> instance.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> to begin parsing.</param>
    /// <param name="length">Length of valid data within <paramref name="buffer"/>.</param>
    /// <returns>The length of the bytes used during the parsing of the <see cref="Int64ArrayDataType"/> image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        int totalLength = FixedLength + count * 8;
        if (count < 0 || count > (length - FixedLength) / 8)
            throw new ArgumentOutOfRangeException(nameof(length));
        buffer.ValidateParameters(startIndex, totalLength);

        long[] val = new long[count];
        int bufferIndex = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            val[i] = LittleEndian.ToInt64(buffer, bufferIndex);
            bufferIndex += 8;
        }

        Value = val;

        return totalLength;
    }

    #endregion
}
