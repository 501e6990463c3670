/*
 * Serializes nullable scalar values (unsigned 64-bit integers, floats, doubles, decimals,
 * date-times, strings and time spans) to and from byte buffers through the ISerializableDataType
 * contract. Each image starts with a one-byte presence flag, 1 for a value and 0 for null,
 * followed by the payload in little-endian order. Every type except the string has a fixed-size
 * image and writes zeros as the payload when the value is null. A caller reads BinaryLength to
 * size the buffer, then calls GenerateBinaryImage to write or ParseBinaryImage to read. Both
 * methods return the bytes the image occupies, so the caller can advance past it, and DataValue
 * exposes Value as an object for generic code.
 */
using GSF;                    // For LittleEndian conversions
using GSF.Parsing;           // For ISupportBinaryImage
using System;
using System.Text;

namespace GSFProxyTypes
{
    // ===========================================================
    // Nullable Numeric and Special Types
    // ===========================================================

    /// <summary>
    /// Represents nullable unsigned 64-bit integer data.
    /// </summary>
    public class NullableUInt64DataType : ISerializableDataType
    {
        public const int FixedLength = 9; // 1 byte for HasValue + 8 bytes for UInt64

        /// <summary>
        /// Fixed tag for this serializer; it does not depend on Value.
        /// </summary>
        public DataType DataType => DataType.NullableUInt64;

        public ulong? Value { get; set; }

        /// <summary>
        /// Untyped view of Value. The setter unboxes, so it accepts null or a boxed ulong, but a
        /// boxed value of another numeric type, such as an int, throws InvalidCastException instead
        /// of converting.
        /// </summary>
        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (ulong?)value;
        }

        /// <summary>
        /// Stays 9 even when Value is null, so a null still fills a full image and a reader can
        /// step over it by a constant stride.
        /// </summary>
        public int BinaryLength => FixedLength;

        /// <summary>
        /// Writes the flag at startIndex and the payload right after it, then returns 9. Example:
        /// Value = 258 writes 01 02 01 00 00 00 00 00 00.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            // Validation uses the full image length and runs before any byte is written.
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
            }
            else
            {
                // For null values, write zeros to be safe, though they could be left uninitialized
                buffer[startIndex + 1] = 0;
                buffer[startIndex + 2] = 0;
                buffer[startIndex + 3] = 0;
                buffer[startIndex + 4] = 0;
                buffer[startIndex + 5] = 0;
                buffer[startIndex + 6] = 0;
                buffer[startIndex + 7] = 0;
                buffer[startIndex + 8] = 0;
            }

            return BinaryLength;
        }

        /// <summary>
        /// Reads the flag and, when it is set, the eight bytes after it. The method returns 9
        /// whatever length says, so a caller that advances by the return value moves past exactly
        /// one image.
        /// </summary>
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            bool hasValue = buffer[startIndex] != 0;
            // Any nonzero flag byte counts as present, not only 1. When the flag is zero the
            // payload bytes are ignored, so a null reads back as null even if those bytes are not
            // zero.
            Value = hasValue ? (ulong?)LittleEndian.ToUInt64(buffer, startIndex + 1) : null;

            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents nullable single-precision floating point data.
    /// </summary>
    public class NullableSingleDataType : ISerializableDataType
    {
        public const int FixedLength = 5; // 1 byte for HasValue + 4 bytes for Single

        public DataType DataType => DataType.NullableSingle;

        public float? Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (float?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Uses the same layout with a four-byte payload. Example: 1.0f writes 01 00 00 80 3F, and
        /// the method returns 5.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
            }
            else
            {
                // A null clears payload bytes 1 to 4, so every null image is five zero bytes.
                buffer[startIndex + 1] = 0; buffer[startIndex + 2] = 0;
                buffer[startIndex + 3] = 0; buffer[startIndex + 4] = 0;
            }

            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            bool hasValue = buffer[startIndex] != 0;
            // A null is carried only by the flag, so it stays distinct from NaN or 0.0f in the
            // payload.
            Value = hasValue ? (float?)LittleEndian.ToSingle(buffer, startIndex + 1) : null;
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents nullable double-precision floating point data.
    /// </summary>
    public class NullableDoubleDataType : ISerializableDataType
    {
        public const int FixedLength = 9; // 1 byte for HasValue + 8 bytes for Double

        public DataType DataType => DataType.NullableDouble;

        public double? Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (double?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Writes the flag and the eight little-endian bytes of the double, then returns 9. A null
        /// writes nine zero bytes.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                LittleEndian.GetBytes(Value.Value).CopyTo(buffer, startIndex + 1);
            }
            else
            {
                // The loop starts at 1, so the flag already written at offset 0 is left alone and
                // offsets 1 through 8 are cleared.
                for (int i = 1; i < FixedLength; i++) buffer[startIndex + i] = 0;
            }

            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            bool hasValue = buffer[startIndex] != 0;
            // As in the other fixed types, the return value is 9 even when the caller passes a
            // larger length.
            Value = hasValue ? (double?)LittleEndian.ToDouble(buffer, startIndex + 1) : null;
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents nullable decimal data.
    /// </summary>
    public class NullableDecimalDataType : ISerializableDataType
    {
        public const int FixedLength = 17; // 1 byte for HasValue + 16 bytes for Decimal

        public DataType DataType => DataType.NullableDecimal;

        public decimal? Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (decimal?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Writes the flag and then the four 32-bit words from decimal.GetBits, each little-endian,
        /// at offsets 1, 5, 9 and 13. The words are the low, middle and high parts of the 96-bit
        /// integer, then the word holding scale and sign. Example: 1.5m gives the words 15, 0, 0
        /// and 65536, which is scale 1 in bits 16 to 23.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                int[] bits = decimal.GetBits(Value.Value);
                // Word i goes to startIndex + 1 + 4i, which fills the 16 bytes after the flag in
                // order.
                for (int i = 0; i < 4; i++)
                    LittleEndian.GetBytes(bits[i]).CopyTo(buffer, startIndex + 1 + (i * 4));
            }
            else
            {
                for (int i = 1; i < FixedLength; i++) buffer[startIndex + i] = 0;
            }

            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            bool hasValue = buffer[startIndex] != 0;

            // Rebuilds the four words in the same order and passes them to the decimal
            // constructor. Because the scale travels with the words, 1.50m reads back as 1.50m and
            // not as 1.5m.
            if (hasValue)
            {
                int[] bits = new int[4];
                for (int i = 0; i < 4; i++)
                    bits[i] = LittleEndian.ToInt32(buffer, startIndex + 1 + (i * 4));
                // A flags word with bits set outside scale and sign, or a scale above 28, makes
                // the decimal constructor throw ArgumentException.
                Value = new decimal(bits);
            }
            else
            {
                Value = null;
            }
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents nullable DateTime data.
    /// </summary>
    public class NullableDateTimeDataType : ISerializableDataType
    {
        public const int FixedLength = 9; // 1 byte for HasValue + 8 bytes for Ticks

        public DataType DataType => DataType.NullableDateTime;

        public DateTime? Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (DateTime?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Only Ticks are written, so DateTime.Kind is not stored.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                LittleEndian.GetBytes(Value.Value.Ticks).CopyTo(buffer, startIndex + 1);
            }
            else
            {
                for (int i = 1; i < FixedLength; i++) buffer[startIndex + i] = 0;
            }

            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            bool hasValue = buffer[startIndex] != 0;
            // Parsed values always come back with Kind Unspecified, so a UTC or local value keeps
            // its ticks but loses its kind. Ticks outside DateTime's range make the constructor
            // throw ArgumentOutOfRangeException.
            Value = hasValue ? (DateTime?)new DateTime(LittleEndian.ToInt64(buffer, startIndex + 1), DateTimeKind.Unspecified) : null;
            return BinaryLength;
        }
    }

    /// <summary>
    /// Represents a nullable string value.
    /// </summary>
    public class NullableStringDataType : ISerializableDataType
    {
        // Variable length:
        // Null: 1 byte (0x00)
        // Not Null: 1 byte (0x01) + 4 bytes (Length) + Variable Body

        public DataType DataType => DataType.NullableString;

        /// <summary>
        /// Null is a valid value and differs from the empty string: null encodes as one byte and
        /// empty as five.
        /// </summary>
        public string Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            // Uses as instead of a cast, so setting a non-string object gives null instead of
            // throwing.
            set => Value = value as string;
        }

        /// <summary>
        /// Counts UTF-8 bytes, not characters. Example: "héllo" is six bytes because é takes two,
        /// so the image is 1 + 4 + 6 = 11 bytes.
        /// </summary>
        public int BinaryLength => Value is null ? 1 : 1 + 4 + Encoding.UTF8.GetByteCount(Value);

        /// <summary>
        /// Writes 0x01, then the UTF-8 byte count as a little-endian Int32 at offset 1, then the
        /// bytes at offset 5. The returned size matches BinaryLength for the same Value.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            if (Value is null)
            {
                buffer[startIndex] = 0x00;
                return 1;
            }

            buffer[startIndex] = 0x01;

            // BinaryLength and this line both use UTF-8, so the length prefix equals the body size
            // that was validated.
            byte[] stringBytes = Encoding.UTF8.GetBytes(Value);
            LittleEndian.GetBytes(stringBytes.Length).CopyTo(buffer, startIndex + 1);
            stringBytes.CopyTo(buffer, startIndex + 5);

            return 1 + 4 + stringBytes.Length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            // Only a zero flag means null; any other byte starts a length header.
            bool isNull = buffer[startIndex] == 0;
            if (isNull)
            {
                Value = null;
                return 1;
            }

            // The flag and four length bytes must be present before the length can be read.
            if (length < 5)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string header.");

            int stringLength = LittleEndian.ToInt32(buffer, startIndex + 1);

            // The body must fit in what remains after the 5-byte header. Example: with length 10,
            // a declared size up to 5 passes and 6 throws.
            if (stringLength < 0 || stringLength > length - 5)
                throw new ArgumentOutOfRangeException(nameof(length), "Invalid length for nullable string body.");

            Value = Encoding.UTF8.GetString(buffer, startIndex + 5, stringLength);

            // Returns header plus body, which can be less than length when the caller passes a
            // larger window.
            return 5 + stringLength;
        }
    }

    /// <summary>
    /// Represents nullable time (TimeSpan) data.
    /// </summary>
    public class NullableTimeDataType : ISerializableDataType
    {
        public const int FixedLength = 9; // 1 byte for HasValue + 8 bytes for Ticks

        public DataType DataType => DataType.NullableTime;

        public TimeSpan? Value { get; set; }

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (TimeSpan?)value;
        }

        public int BinaryLength => FixedLength;

        /// <summary>
        /// Stores TimeSpan.Ticks, which may be negative, as a signed little-endian Int64.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, BinaryLength);

            buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);

            if (Value.HasValue)
            {
                LittleEndian.GetBytes(Value.Value.Ticks).CopyTo(buffer, startIndex + 1);
            }
            else
            {
                for (int i = 1; i < FixedLength; i++) buffer[startIndex + i] = 0;
            }

            return BinaryLength;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            bool hasValue = buffer[startIndex] != 0;
            // Any Int64 is a valid TimeSpan tick count, so unlike the date-time type no stored
            // tick value is rejected on parse.
            Value = hasValue ? (TimeSpan?)new TimeSpan(LittleEndian.ToInt64(buffer, startIndex + 1)) : null;
            return BinaryLength;
        }
    }
}
