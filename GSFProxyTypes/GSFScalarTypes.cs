/*
 * Serializes single scalar values to and from byte buffers, one class per type, each pairing a
 * DataType tag with a Value and an object-typed DataValue bridge. Fixed-size types check the
 * target span with ArrayExtensions.ValidateParameters, then write or read their bytes in
 * little-endian order through LittleEndian. Each parse method returns the number of bytes it
 * consumed, which lets a caller walking a buffer advance its offset by that amount. StringDataType
 * is the variable-size case: a 4-byte byte-count prefix written and read through
 * ArraySerializationExtensions, followed by UTF-8 text. NullableBooleanDataType adds a presence
 * flag byte ahead of its value byte.
 */
using Gemstone;                  // For LittleEndian conversions
using Gemstone.IO.Parsing;         // For ISupportBinaryImage
using System;
using System.Text;

namespace GSFProxyTypes
{
    // ===========================================================
    // Standard Scalar Types
    // ===========================================================

    // --- Specific Fixed Length Scalars ---

    /// <summary>
    /// Represents boolean data.
    /// </summary>
    public class BooleanDataType : ISerializableDataType
    {
        /// <summary>
        /// Written as a single byte of 1 or 0.
        /// </summary>
        public const int FixedLength = 1;
        /// <summary>
        /// The tag tells generic code which class should parse a given image; it is fixed per class
        /// and never stored in the bytes written here.
        /// </summary>
        public DataType DataType => DataType.Boolean;
        public bool Value;

        /// <summary>
        /// Generic code reads and writes Value through this explicit interface member as an object.
        /// The setter unboxes directly, so a boxed value of any other type throws
        /// InvalidCastException, and null throws because bool is a value type.
        /// </summary>
        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (bool)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Writes FixedLength bytes at startIndex and returns that count so a caller can place the
        /// next value right after it.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            buffer[startIndex] = (byte)(Value ? 1 : 0);
            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            // Validation uses the caller's length, so the caller must supply at least FixedLength
            // bytes; length plays no other part in the parse.
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // Any non-zero byte reads as true.
            Value = LittleEndian.ToBoolean(buffer, startIndex);
            // Returns BinaryLength rather than length, so any bytes past the first one are left
            // for the caller.
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents char data.
    /// </summary>
    public class CharDataType : ISerializableDataType
    {
        /// <summary>
        /// The char is stored as its 2-byte little-endian UTF-16 code unit.
        /// </summary>
        public const int FixedLength = 2;
        public DataType DataType => DataType.Char;
        public char Value;

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (char)value;
        }

        public int BinaryLength => FixedLength;

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            // LittleEndian.GetBytes produces a byte array that is copied into buffer, so the byte
            // order does not depend on the host machine.
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToChar(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Holds one sbyte in a single byte, stored as its two's-complement bit pattern.
    /// </summary>
    public class SByteDataType : ISerializableDataType
    {
        public const int FixedLength = 1;
        public DataType DataType => DataType.SByte;
        public sbyte Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (sbyte)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            // The cast keeps the bit pattern, so -1 is stored as 0xFF and read back as -1.
            buffer[startIndex] = (byte)Value;
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // The cast back restores the sign, so the byte 0x80 reads as -128.
            Value = (sbyte)buffer[startIndex];
            return BinaryLength;
        }
    }

    /// <summary>
    /// The byte is copied through unchanged in both directions.
    /// </summary>
    public class ByteDataType : ISerializableDataType
    {
        public const int FixedLength = 1;
        public DataType DataType => DataType.Byte;
        public byte Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (byte)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            buffer[startIndex] = Value;
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = buffer[startIndex];
            return BinaryLength;
        }
    }

    /// <summary>
    /// Two bytes, low byte first: 0x1234 is written as 34 12.
    /// </summary>
    public class Int16DataType : ISerializableDataType
    {
        public const int FixedLength = 2;
        public DataType DataType => DataType.Int16;
        public short Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (short)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToInt16(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Uses the same layout as Int16DataType; FF FF parses as 65535 here, not -1, because ToUInt16
    /// reads the bytes as unsigned.
    /// </summary>
    public class UInt16DataType : ISerializableDataType
    {
        public const int FixedLength = 2;
        public DataType DataType => DataType.UInt16;
        public ushort Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (ushort)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToUInt16(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Four bytes, low byte first; -1 is written as FF FF FF FF.
    /// </summary>
    public class Int32DataType : ISerializableDataType
    {
        public const int FixedLength = 4;
        public DataType DataType => DataType.Int32;
        public int Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (int)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToInt32(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// uint.MaxValue has the same image FF FF FF FF as Int32 -1, so only the DataType tag tells the
    /// two apart.
    /// </summary>
    public class UInt32DataType : ISerializableDataType
    {
        public const int FixedLength = 4;
        public DataType DataType => DataType.UInt32;
        public uint Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (uint)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToUInt32(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Eight bytes, low byte first; DateTimeDataType stores its tick count in this same form.
    /// </summary>
    public class Int64DataType : ISerializableDataType
    {
        public const int FixedLength = 8;
        public DataType DataType => DataType.Int64;
        public long Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (long)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToInt64(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Eight bytes, low byte first, read back as unsigned, so FF repeated eight times gives
    /// ulong.MaxValue.
    /// </summary>
    public class UInt64DataType : ISerializableDataType
    {
        public const int FixedLength = 8;
        public DataType DataType => DataType.UInt64;
        public ulong Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (ulong)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToUInt64(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// The IEEE 754 bit pattern is stored, low byte first, so 1.0f is written as 00 00 80 3F.
    /// </summary>
    public class SingleDataType : ISerializableDataType
    {
        public const int FixedLength = 4;
        public DataType DataType => DataType.Single;
        public float Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (float)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToSingle(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// The IEEE 754 bit pattern is stored, low byte first, so 1.0 is written as 00 00 00 00 00 00
    /// F0 3F.
    /// </summary>
    public class DoubleDataType : ISerializableDataType
    {
        public const int FixedLength = 8;
        public DataType DataType => DataType.Double;
        public double Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (double)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            Value = LittleEndian.ToDouble(buffer, startIndex);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Sixteen bytes holding four 4-byte words at offsets 0, 4, 8 and 12.
    /// </summary>
    public class DecimalDataType : ISerializableDataType
    {
        public const int FixedLength = 16;
        public DataType DataType => DataType.Decimal;
        public decimal Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (decimal)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            // Written as the four 32-bit parts from decimal.GetBits, low word first and the scale
            // and sign word last.
            int[] bits = decimal.GetBits(Value);
            // Word i goes to startIndex + 4 * i, so the scale-and-sign word lands at offset 12.
            for(int i=0; i<4; i++)
                LittleEndian.GetBytes(bits[i]).CopyTo(buffer, startIndex + (i * 4));
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // The words are read back in the same order they were written, so decimal.GetBits and
            // new decimal(int[]) form an exact round trip.
            int[] bits = new int[4];
            for(int i=0; i<4; i++)
                bits[i] = LittleEndian.ToInt32(buffer, startIndex + (i * 4));
            // An invalid scale or reserved bits in the fourth word makes the constructor throw.
            Value = new decimal(bits);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Eight bytes holding the tick count as a signed Int64.
    /// </summary>
    public class DateTimeDataType : ISerializableDataType
    {
        public const int FixedLength = 8;
        public DataType DataType => DataType.DateTime;
        public DateTime Value;
        object ISerializableDataType.DataValue { get => Value; set => Value = (DateTime)value; }
        public int BinaryLength => FixedLength;
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);
            // Only the tick count is stored, so the DateTimeKind is lost.
            LittleEndian.GetBytes(Value.Ticks).CopyTo(buffer, startIndex);
            return BinaryLength;
        }
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            long ticks = LittleEndian.ToInt64(buffer, startIndex);
            // Parsed values always have Unspecified kind, and an out-of-range tick count throws.
            Value = new DateTime(ticks, DateTimeKind.Unspecified);
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents string data.
    /// </summary>
    public class StringDataType : ISerializableDataType
    {
        /// <summary>
        /// Size of the byte-count prefix only; the full image also includes the UTF-8 body.
        /// </summary>
        public const int FixedLength = 4; // Length Prefix
        public DataType DataType => DataType.String;
        /// <summary>
        /// Starts empty, which encodes as a 4-byte prefix holding 0 and no body.
        /// </summary>
        public string Value = string.Empty;
        /// <summary>
        /// Assigning null stores an empty string, so Value is never null through this path.
        /// </summary>
        object ISerializableDataType.DataValue { get => Value; set => Value = value?.ToString() ?? ""; }

        public int BinaryLength
        {
            get
            {
                // Must match GenerateBinaryImage: a 4-byte byte count plus the UTF-8 body, so
                // "abc" gives 7.
                byte[] bytes = Encoding.UTF8.GetBytes(Value);
                return FixedLength + bytes.Length;
            }
        }

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            // The string is encoded once here instead of through BinaryLength, so the prefix and
            // the copied body come from the same byte array.
            byte[] bytes = Encoding.UTF8.GetBytes(Value);
            int length = FixedLength + bytes.Length;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // The prefix holds the UTF-8 byte count, not the char count, so "é" gives a prefix of
            // 2.
            ArraySerializationExtensions.WriteCount(buffer, startIndex, bytes.Length);
            bytes.CopyTo(buffer, startIndex + FixedLength);
            return length;
        }

        /// <summary>
        /// Returns the bytes actually consumed, which may be fewer than the supplied length.
        /// </summary>
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for StringDataType length prefix.");
            
            int strLen = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            // A negative prefix is read as an empty string that consumes only the 4 prefix bytes.
            if (strLen < 0)
            {
                Value = string.Empty;
                return FixedLength;
            }
            
            // Rejects a body running past the supplied length before decoding.
            if (strLen > length - FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for StringDataType body.");

            // The check above keeps totalLength within length, so this validation covers only the
            // span that is actually decoded.
            int totalLength = FixedLength + strLen;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);
            
            // Encoding.UTF8 substitutes U+FFFD for malformed sequences rather than throwing.
            Value = Encoding.UTF8.GetString(buffer, startIndex + FixedLength, strLen);
            // With length 10 and a prefix of 3, this returns 7 and leaves the last 3 bytes for the
            // caller.
            return totalLength;
        }
    }

    /// <summary>
    /// Represents a nullable boolean value, specifically 2 bytes fixed.
    /// </summary>
    public class NullableBooleanDataType : ISerializableDataType
    {
        /// <summary>
        /// Layout is a presence flag byte and then a value byte, always 2 bytes even for null.
        /// </summary>
        public const int FixedLength = 2;
        public DataType DataType => DataType.NullableBoolean;
        /// <summary>
        /// Null means no value; it still takes the full 2 bytes on the wire.
        /// </summary>
        public bool? Value;

        /// <summary>
        /// Gets or sets data value for <see cref="ISerializableDataType"/> interface implementation.
        /// </summary>
        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (bool?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Generates binary image of the data type.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            // Checks FixedLength directly; it equals BinaryLength for this type.
            ArrayExtensions.ValidateParameters(buffer, startIndex, FixedLength);

            // Flag 1 means a value is present, so true encodes as 01 01, false as 01 00 and null
            // as 00 00.
            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);
            // For null, the value byte is written as 0 so the output stays deterministic.
            buffer[startIndex + 1] = (byte)(Value == true ? 1 : 0);

            return FixedLength;
        }

        /// <summary>
        /// Parses binary image and resets object state.
        /// </summary>
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            // Any non-zero flag byte counts as present, not just 1.
            bool hasValue = buffer[startIndex] != 0;
            // The value byte is ignored when the flag is 0, and any non-zero value byte reads as
            // true.
            Value = hasValue ? buffer[startIndex + 1] != 0 : null;

            // Always consumes exactly 2 bytes, whatever length was passed, as long as validation
            // succeeded.
            return FixedLength;
        }
    }
}
