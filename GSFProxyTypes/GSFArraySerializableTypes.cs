/*
 * Serializes arrays of nullable values: an element count comes first, then each element is written
 * by the matching single-value serializer, using one reused instance per call. For fixed-size
 * elements the image is the count prefix plus count times the element's FixedLength, and
 * BinaryLength, offsets and the parse bounds all follow from that product. The string array
 * instead sums each element's own size and, while parsing, reads each element's flag and length
 * header to find where it ends. Parsing checks the count against the supplied length before
 * allocating, and replaces Value only after every element has been read.
 */
using Gemstone;
using Gemstone.IO.Parsing;
using System;

namespace GSFProxyTypes
{
    // ===========================================================
    // Array Types for All Supported Binary Types
    // ===========================================================

    // --- Signed Integers ---

    /// <summary>
    /// Represents an array of Int16 values, supporting nulls.
    /// </summary>
    public class NullableInt16ArrayDataType : ISerializableDataType
    {
        /// <summary>
        /// Size in bytes of the element-count prefix. Unlike in the single-value types, it is not
        /// the size of the whole image; elements begin this many bytes after startIndex.
        /// </summary>
        public const int FixedLength = 4;
        public DataType DataType => DataType.NullableInt16Array;
        /// <summary>
        /// Starts as an empty array, not null, because BinaryLength and GenerateBinaryImage read
        /// Value.Length; Value must stay non-null for them to work.
        /// </summary>
        public short?[] Value { get; set; } = Array.Empty<short?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            // Unboxing cast: null is accepted and leaves Value null. An array of another element
            // type, such as a plain short[], throws InvalidCastException.
            set => Value = (short?[])value;
        }

        /// <summary>
        /// Grows linearly with the element count, nulls included, because every element image has
        /// the element type's fixed size.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableInt16DataType.FixedLength); // 3 bytes per element (1 for HasValue, 2 for Int16)

        /// <summary>
        /// Computes the length once, validates the buffer for all of it, writes the count, then
        /// writes the elements back to back.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            // One element instance is reused, and only its Value changes on each iteration.
            NullableInt16DataType element = new NullableInt16DataType();
            int offset = startIndex + FixedLength;

            foreach (short? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                // The offset moves by the element type's FixedLength, the same stride that
                // BinaryLength counted.
                offset += NullableInt16DataType.FixedLength;
            }

            // Returns the length computed before the loop.
            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            // A window shorter than the count prefix cannot hold even an empty array.
            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // Rejects a negative count, or one whose elements would not fit in the window.
            // Dividing the remaining bytes, instead of multiplying the count, keeps a huge count
            // from overflowing int before the comparison.
            if (count < 0 || count > (length - FixedLength) / NullableInt16DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            // Cannot overflow: count is at most (length - 4) / element size, so the product is at
            // most length - 4.
            int totalLength = FixedLength + count * NullableInt16DataType.FixedLength;

            // Validates again with the exact image size, which is never larger than length.
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            // A new array is built, so an array the caller held as the previous Value is not
            // modified.
            var values = new short?[count];
            NullableInt16DataType element = new NullableInt16DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Each element gets exactly its fixed size as its window.
                element.ParseBinaryImage(buffer, offset, NullableInt16DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableInt16DataType.FixedLength;
            }

            // Value is assigned only after every element parses, so an exception thrown during the
            // loop leaves the old Value in place.
            Value = values;
            // Returns the bytes actually consumed, which can be less than length; a caller reading
            // several images advances by this.
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of Int32 values, supporting nulls.
    /// </summary>
    public class NullableInt32ArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;
        public DataType DataType => DataType.NullableInt32Array;
        /// <summary>
        /// Initialized empty so a new instance serializes as just the count prefix with zero.
        /// </summary>
        public int?[] Value { get; set; } = Array.Empty<int?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            // Same unboxing rule as the other array types: null passes, and an int[] without
            // nullability throws InvalidCastException.
            set => Value = (int?[])value;
        }

        /// <summary>
        /// Example: three elements take 4 + 3 × NullableInt32DataType.FixedLength bytes, and an
        /// empty array takes only the 4-byte prefix.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableInt32DataType.FixedLength); // 5 bytes per element (1 for HasValue, 4 for Int32)

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // The count goes at startIndex, before any element, so a reader learns the size first.
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            NullableInt32DataType element = new NullableInt32DataType();
            int offset = startIndex + FixedLength;

            // Elements are written in array order, so element i starts at startIndex + 4 + i ×
            // element size.
            foreach (int? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableInt32DataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            // Checked before ReadCount so the prefix itself is inside the window.
            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // When the window is exactly the prefix, (length - 4) / element size is 0, so only a
            // count of zero passes.
            if (count < 0 || count > (length - FixedLength) / NullableInt32DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            int totalLength = FixedLength + count * NullableInt32DataType.FixedLength;

            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new int?[count];
            NullableInt32DataType element = new NullableInt32DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Every element is parsed, including nulls; the flag inside each element image
                // decides between null and a value.
                element.ParseBinaryImage(buffer, offset, NullableInt32DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableInt32DataType.FixedLength;
            }

            Value = values;
            // Trailing bytes beyond totalLength are not read and not counted.
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of Int64 values, supporting nulls.
    /// </summary>
    public class NullableInt64ArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;
        public DataType DataType => DataType.NullableInt64Array;
        public long?[] Value { get; set; } = Array.Empty<long?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (long?[])value;
        }

        /// <summary>
        /// Each null element costs the same fixed size as a present one.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableInt64DataType.FixedLength); // 9 bytes per element (1 for HasValue, 8 for Int64)

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // WriteCount fills the first FixedLength bytes; the element loop starts right after
            // them.
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            // Reused for every element; GenerateBinaryImage overwrites its whole image each time,
            // so nothing carries over from the previous element.
            NullableInt64DataType element = new NullableInt64DataType();
            int offset = startIndex + FixedLength;

            foreach (long? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableInt64DataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // A window that is one byte short of holding count elements rounds down in the
            // division, so that count is rejected.
            if (count < 0 || count > (length - FixedLength) / NullableInt64DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            // This is the exact size of the image, and it is what the method returns.
            int totalLength = FixedLength + count * NullableInt64DataType.FixedLength;

            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new long?[count];
            NullableInt64DataType element = new NullableInt64DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Every element gets a window of exactly NullableInt64DataType.FixedLength bytes.
                element.ParseBinaryImage(buffer, offset, NullableInt64DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableInt64DataType.FixedLength;
            }

            // Replaces Value in one assignment after the loop completes.
            Value = values;
            return totalLength;
        }
    }

    // --- Unsigned Integers ---

    /// <summary>
    /// Represents an array of UInt16 values, supporting nulls.
    /// </summary>
    public class NullableUInt16ArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableUInt16Array;
        /// <summary>
        /// Initialized empty so BinaryLength works on a new instance.
        /// </summary>
        public ushort?[] Value { get; set; } = Array.Empty<ushort?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (ushort?[])value;
        }

        /// <summary>
        /// Fixed stride per element, so offsets can be computed without reading any element.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableUInt16DataType.FixedLength); // 3 bytes per element (1 for HasValue, 2 for UInt16)

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // The count written equals Value.Length, and the loop below writes exactly that many
            // elements.
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            NullableUInt16DataType element = new NullableUInt16DataType();
            int offset = startIndex + FixedLength;

            foreach (ushort? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableUInt16DataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // Rejects a count that the window cannot hold before any array is allocated, so a
            // corrupt prefix cannot force a large allocation.
            if (count < 0 || count > (length - FixedLength) / NullableUInt16DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            int totalLength = FixedLength + count * NullableUInt16DataType.FixedLength;

            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new ushort?[count];
            NullableUInt16DataType element = new NullableUInt16DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // The element parser reads only inside its fixed-size window starting at offset.
                element.ParseBinaryImage(buffer, offset, NullableUInt16DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableUInt16DataType.FixedLength;
            }

            Value = values;
            // Equal to 4 + count × element size.
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of UInt32 values, supporting nulls.
    /// </summary>
    public class NullableUInt32ArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableUInt32Array;
        /// <summary>
        /// Initialized empty so serializing a new instance writes only a zero count.
        /// </summary>
        public uint?[] Value { get; set; } = Array.Empty<uint?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (uint?[])value;
        }

        /// <summary>
        /// Same rule as the other fixed-size arrays: prefix plus count times the element's
        /// FixedLength.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableUInt32DataType.FixedLength); // 5 bytes per element (1 for HasValue, 4 for UInt32)

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            NullableUInt32DataType element = new NullableUInt32DataType();
            int offset = startIndex + FixedLength;

            foreach (uint? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableUInt32DataType.FixedLength;
            }

            // Returns the precomputed length instead of summing the element return values.
            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // Same bound as the other fixed-size arrays: the count must satisfy count × element
            // size ≤ length - 4.
            if (count < 0 || count > (length - FixedLength) / NullableUInt32DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            int totalLength = FixedLength + count * NullableUInt32DataType.FixedLength;

            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new uint?[count];
            NullableUInt32DataType element = new NullableUInt32DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Elements are read in the order they were written, so array indices are
                // preserved.
                element.ParseBinaryImage(buffer, offset, NullableUInt32DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableUInt32DataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of UInt64 values, supporting nulls.
    /// </summary>
    public class NullableUInt64ArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableUInt64Array;
        /// <summary>
        /// A public field here instead of a property, but it has the same non-null requirement as
        /// the other Value members.
        /// </summary>
        public ulong?[] Value = Array.Empty<ulong?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (ulong?[])value;
        }

        /// <summary>
        /// Example: two elements take 4 + 2 × 9 = 22 bytes.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableUInt64DataType.FixedLength); // 9 bytes per element (1 for HasValue, 8 for UInt64)

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            // Uses NullableUInt64DataType, so each element is one flag byte and eight payload
            // bytes, and nulls are zero-filled.
            NullableUInt64DataType element = new NullableUInt64DataType();
            int offset = startIndex + FixedLength;

            foreach (ulong? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableUInt64DataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);

            if (length < FixedLength)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

            // Example: length 22 gives (22 - 4) / 9 = 2, so a count of 2 passes and 3 is rejected.
            // Length 21 gives 1.
            if (count < 0 || count > (length - FixedLength) / NullableUInt64DataType.FixedLength)
                throw new ArgumentOutOfRangeException(nameof(length));

            // For a count of 2 this is 4 + 18 = 22.
            int totalLength = FixedLength + count * NullableUInt64DataType.FixedLength;

            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new ulong?[count];
            NullableUInt64DataType element = new NullableUInt64DataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Each window is exactly 9 bytes; the element parser reads the flag and, when it
                // is set, the eight bytes after it.
                element.ParseBinaryImage(buffer, offset, NullableUInt64DataType.FixedLength);
                values[i] = element.Value;
                offset += NullableUInt64DataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    // --- Floating Point and Special ---

    /// <summary>
    /// Represents an array of Single values, supporting nulls.
    /// </summary>
    public class NullableSingleArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableSingleArray;
        public float?[] Value = Array.Empty<float?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (float?[])value;
        }

        /// <summary>
        /// Example: {1.0f, null} takes 4 + 2 × 5 = 14 bytes, with element 0 at offset 4 and element
        /// 1 at offset 9.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableSingleDataType.FixedLength);

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            // Writes the count before the elements; the validation on the previous line already
            // covered the whole image.
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            var element = new NullableSingleDataType();
            int offset = startIndex + FixedLength;

            foreach (float? value in Value)
            {
                element.Value = value;
                element.GenerateBinaryImage(buffer, offset);
                // Steps by 5 for each element, matching the stride used in BinaryLength.
                offset += NullableSingleDataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length));

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            // Example: with length 14, (14 - 4) / 5 = 2, so counts 0 to 2 pass.
            if (count < 0 || count > (length - FixedLength) / NullableSingleDataType.FixedLength) throw new ArgumentOutOfRangeException(nameof(length));
            int totalLength = FixedLength + count * NullableSingleDataType.FixedLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new float?[count];
            var element = new NullableSingleDataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // A null element reads back as null, separately from NaN, because the element flag
                // carries it.
                element.ParseBinaryImage(buffer, offset, NullableSingleDataType.FixedLength);
                values[i] = element.Value;
                offset += NullableSingleDataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of Double values, supporting nulls.
    /// </summary>
    public class NullableDoubleArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableDoubleArray;
        public double?[] Value = Array.Empty<double?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (double?[])value;
        }

        /// <summary>
        /// Example: five elements take 4 + 5 × 9 = 49 bytes.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableDoubleDataType.FixedLength);

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            var element = new NullableDoubleDataType();
            int offset = startIndex + FixedLength;

            foreach (double? value in Value)
            {
                element.Value = value;
                // Each element writes its flag followed by the eight little-endian bytes of the
                // double, or nine zeros for null.
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableDoubleDataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length));

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            // Example: a 40-byte window admits up to (40 - 4) / 9 = 4 elements.
            if (count < 0 || count > (length - FixedLength) / NullableDoubleDataType.FixedLength) throw new ArgumentOutOfRangeException(nameof(length));
            int totalLength = FixedLength + count * NullableDoubleDataType.FixedLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new double?[count];
            var element = new NullableDoubleDataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Each element window is 9 bytes, matching NullableDoubleDataType.FixedLength.
                element.ParseBinaryImage(buffer, offset, NullableDoubleDataType.FixedLength);
                values[i] = element.Value;
                offset += NullableDoubleDataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of Decimal values, supporting nulls.
    /// </summary>
    public class NullableDecimalArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableDecimalArray;
        public decimal?[] Value = Array.Empty<decimal?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (decimal?[])value;
        }

        /// <summary>
        /// Each element is 17 bytes whether or not it holds a value, so three nulls still take 4 +
        /// 3 × 17 = 55 bytes.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableDecimalDataType.FixedLength);

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            var element = new NullableDecimalDataType();
            int offset = startIndex + FixedLength;

            foreach (decimal? value in Value)
            {
                element.Value = value;
                // Each element writes the four decimal.GetBits words after its flag, so the scale
                // of every element is kept.
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableDecimalDataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length));

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            // Example: length 55 admits (55 - 4) / 17 = 3 elements.
            if (count < 0 || count > (length - FixedLength) / NullableDecimalDataType.FixedLength) throw new ArgumentOutOfRangeException(nameof(length));
            int totalLength = FixedLength + count * NullableDecimalDataType.FixedLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new decimal?[count];
            var element = new NullableDecimalDataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // A bad flags word in any element makes the decimal constructor throw, and then
                // the whole parse fails with Value unchanged.
                element.ParseBinaryImage(buffer, offset, NullableDecimalDataType.FixedLength);
                values[i] = element.Value;
                offset += NullableDecimalDataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of DateTime values, supporting nulls.
    /// </summary>
    public class NullableDateTimeArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4;

        public DataType DataType => DataType.NullableDateTimeArray;
        public DateTime?[] Value = Array.Empty<DateTime?>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (DateTime?[])value;
        }

        /// <summary>
        /// Each element is a flag and an 8-byte tick count.
        /// </summary>
        public int BinaryLength => FixedLength + (Value.Length * NullableDateTimeDataType.FixedLength);

        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int length = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            var element = new NullableDateTimeDataType();
            int offset = startIndex + FixedLength;

            foreach (DateTime? value in Value)
            {
                element.Value = value;
                // Only ticks are written per element, so each element's Kind is dropped.
                element.GenerateBinaryImage(buffer, offset);
                offset += NullableDateTimeDataType.FixedLength;
            }

            return length;
        }

        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length));

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            // Example: a 31-byte window admits (31 - 4) / 9 = 3 elements.
            if (count < 0 || count > (length - FixedLength) / NullableDateTimeDataType.FixedLength) throw new ArgumentOutOfRangeException(nameof(length));
            int totalLength = FixedLength + count * NullableDateTimeDataType.FixedLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);

            var values = new DateTime?[count];
            var element = new NullableDateTimeDataType();
            int offset = startIndex + FixedLength;

            for (int i = 0; i < count; i++)
            {
                // Parsed elements come back with Kind Unspecified, whatever kind they had when
                // written.
                element.ParseBinaryImage(buffer, offset, NullableDateTimeDataType.FixedLength);
                values[i] = element.Value;
                offset += NullableDateTimeDataType.FixedLength;
            }

            Value = values;
            return totalLength;
        }
    }

    /// <summary>
    /// Represents an array of String values, supporting nulls (variable length).
    /// </summary>
    public class NullableStringArrayDataType : ISerializableDataType
    {
        public const int FixedLength = 4; // Count Prefix

        public DataType DataType => DataType.NullableStringArray;
        /// <summary>
        /// Elements may be null, and each null costs one byte in the image.
        /// </summary>
        public string[] Value = Array.Empty<string>();

        object ISerializableDataType.DataValue
        {
            get => Value;
            set => Value = (string[])value;
        }

        /// <summary>
        /// Adds each element's own size to the prefix. Example: {"a", null, ""} gives 4 + (5 + 1) +
        /// 1 + 5 = 16.
        /// </summary>
        public int BinaryLength
        {
            get
            {
                int len = FixedLength;
                // One element instance measures every string, and each measurement counts that
                // string's UTF-8 bytes, so the cost grows with the total text length.
                var element = new NullableStringDataType();
                foreach (string val in Value)
                {
                    element.Value = val;
                    len += element.BinaryLength;
                }
                return len;
            }
        }

        /// <summary>
        /// Element sizes vary, so the offset moves by the size measured just before each element is
        /// written.
        /// </summary>
        public int GenerateBinaryImage(byte[] buffer, int startIndex)
        {
            int totalLength = BinaryLength;
            ArrayExtensions.ValidateParameters(buffer, startIndex, totalLength);
            ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

            int offset = startIndex + FixedLength;
            var element = new NullableStringDataType();

            foreach (string val in Value)
            {
                element.Value = val;
                // The size is taken before writing, so the offset moves by exactly the bytes this
                // element occupies.
                int size = element.BinaryLength;
                element.GenerateBinaryImage(buffer, offset);
                offset += size;
            }

            // Equals the prefix plus the sum of the element sizes, the same total BinaryLength
            // reports.
            return totalLength;
        }

        /// <summary>
        /// Elements have no fixed stride, so each element's header is read first to learn its size
        /// before the element parser is called.
        /// </summary>
        public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
        {
            ArrayExtensions.ValidateParameters(buffer, startIndex, length);
            if (length < FixedLength) throw new ArgumentOutOfRangeException(nameof(length));

            int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
            int offset = startIndex + FixedLength;
            // Tracks the unread bytes of the window; every later check compares against it.
            int remainingLength = length - FixedLength;

            // Every element needs at least its one flag byte, so a count larger than the remaining
            // bytes cannot be met and is rejected before allocating.
            if (count < 0 || count > remainingLength)
                throw new ArgumentOutOfRangeException(nameof(length), "Invalid element count for NullableStringArrayDataType.");

            var values = new string[count];
            var element = new NullableStringDataType();

            for (int i = 0; i < count; i++)
            {
                // Checked for each element because earlier elements may already have used up the
                // window.
                if (remainingLength < 1)
                    throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes while parsing NullableStringArrayDataType.");

                // Peek at IsNull flag to determine size
                bool isNull = buffer[offset] == 0;

                // If not null, we must peek at the int32 length to know how much to consume
                int elementLength;
                // Uses the same header rules as NullableStringDataType.ParseBinaryImage, but
                // checks them against remainingLength instead of the whole window.
                if (!isNull)
                {
                    if (remainingLength < 5) throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string header.");
                    int stringLen = LittleEndian.ToInt32(buffer, offset + 1);
                    // Example: with remainingLength 8, a declared length up to 3 passes and 4
                    // throws.
                    if (stringLen < 0 || stringLen > remainingLength - 5)
                        throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string element.");
                    elementLength = 5 + stringLen;
                }
                else
                {
                    elementLength = 1;
                }

                if (remainingLength < elementLength)
                    throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string element.");

                // Passes exactly elementLength, so the element parser checks the same bounds that
                // were computed here.
                element.ParseBinaryImage(buffer, offset, elementLength);
                values[i] = element.Value;

                offset += elementLength;
                // remainingLength shrinks after each element, so later checks use what is left and
                // not the original window.
                remainingLength -= elementLength;
            }

            Value = values;
            // Returns the bytes consumed: the prefix plus each element's size, which is 16 for the
            // {"a", null, ""} example.
            return (offset - startIndex);
        }
    }
}
