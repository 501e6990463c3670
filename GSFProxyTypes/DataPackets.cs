using System;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Defines the actual data type code value used for serialization.
/// </summary>
/// <remarks>
/// The values defined here are serialized over the wire, do not change. They were directly
/// copied from the expressions compiler logic and will allow cross-version compatibility.
/// </remarks>
public enum DataType : ushort
{
    /// <summary>
    /// Reserved.
    /// </summary>
    /// <remarks>
    /// This type represents an unknown or unserializable exception type.
    /// </remarks>
    Exception = 1,
    /// <summary>
    /// Reserved.
    /// </summary>
    /// <remarks>
    /// This type is used to represent a null value or void.
    /// </remarks>
    Void = 2,
    /// <summary>
    /// Represents a <see cref="Boolean"/>.
    /// </summary>
    Boolean = 3,
    /// <summary>
    /// Represents a <see cref="Char"/>.
    /// </summary>
    Char = 4,
    /// <summary>
    /// Represents a <see cref="SByte"/>.
    /// </summary>
    SByte = 5,
    /// <summary>
    /// Represents a <see cref="Byte"/>.
    /// </summary>
    Byte = 6,
    /// <summary>
    /// Represents a <see cref="Int16"/>.
    /// </summary>
    Int16 = 7,
    /// <summary>
    /// Represents a <see cref="UInt16"/>.
    /// </summary>
    UInt16 = 8,
    /// <summary>
    /// Represents a <see cref="Int32"/>.
    /// </summary>
    Int32 = 9,
    /// <summary>
    /// Represents a <see cref="UInt32"/>.
    /// </summary>
    UInt32 = 10,
    /// <summary>
    /// Represents a <see cref="Int64"/>.
    /// </summary>
    Int64 = 11,
    /// <summary>
    /// Represents a <see cref="UInt64"/>.
    /// </summary>
    UInt64 = 12,
    /// <summary>
    /// Represents a <see cref="Single"/>.
    /// </summary>
    Single = 13,
    /// <summary>
    /// Represents a <see cref="Double"/>.
    /// </summary>
    Double = 14,
    /// <summary>
    /// Represents a <see cref="Decimal"/>.
    /// </summary>
    Decimal = 15,
    /// <summary>
    /// Represents a <see cref="DateTime"/>.
    /// </summary>
    DateTime = 16,
    /// <summary>
    /// Represents a <see cref="String"/>.
    /// </summary>
    String = 18,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Boolean"/>.
    /// </summary>
    NullableBoolean = 23,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Char"/>.
    /// </summary>
    NullableChar = 24,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="SByte"/>.
    /// </summary>
    NullableSByte = 25,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Byte"/>.
    /// </summary>
    NullableByte = 26,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int16"/>.
    /// </summary>
    NullableInt16 = 27,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt16"/>.
    /// </summary>
    NullableUInt16 = 28,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int32"/>.
    /// </summary>
    NullableInt32 = 29,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt32"/>.
    /// </summary>
    NullableUInt32 = 30,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int64"/>.
    /// </summary>
    NullableInt64 = 31,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt64"/>.
    /// </summary>
    NullableUInt64 = 32,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Single"/>.
    /// </summary>
    NullableSingle = 33,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Double"/>.
    /// </summary>
    NullableDouble = 34,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Decimal"/>.
    /// </summary>
    NullableDecimal = 35,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="DateTime"/>.
    /// </summary>
    NullableDateTime = 36,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="String"/>.
    /// </summary>
    NullableString = 38,
    /// <summary>
    /// Represents a <see cref="Boolean"/> array.
    /// </summary>
    BooleanArray = 43,
    /// <summary>
    /// Represents a <see cref="Char"/> array.
    /// </summary>
    CharArray = 44,
    /// <summary>
    /// Represents a <see cref="SByte"/> array.
    /// </summary>
    SByteArray = 45,
    /// <summary>
    /// Represents a <see cref="Byte"/> array.
    /// </summary>
    ByteArray = 46,
    /// <summary>
    /// Represents a <see cref="Int16"/> array.
    /// </summary>
    Int16Array = 47,
    /// <summary>
    /// Represents a <see cref="UInt16"/> array.
    /// </summary>
    UInt16Array = 48,
    /// <summary>
    /// Represents a <see cref="Int32"/> array.
    /// </summary>
    Int32Array = 49,
    /// <summary>
    /// Represents a <see cref="UInt32"/> array.
    /// </summary>
    UInt32Array = 50,
    /// <summary>
    /// Represents a <see cref="Int64"/> array.
    /// </summary>
    Int64Array = 51,
    /// <summary>
    /// Represents a <see cref="UInt64"/> array.
    /// </summary>
    UInt64Array = 52,
    /// <summary>
    /// Represents a <see cref="Single"/> array.
    /// </summary>
    SingleArray = 53,
    /// <summary>
    /// Represents a <see cref="Double"/> array.
    /// </summary>
    DoubleArray = 54,
    /// <summary>
    /// Represents a <see cref="Decimal"/> array.
    /// </summary>
    DecimalArray = 55,
    /// <summary>
    /// Represents a <see cref="DateTime"/> array.
    /// </summary>
    DateTimeArray = 56,
    /// <summary>
    /// Represents a <see cref="String"/> array.
    /// </summary>
    StringArray = 58,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Boolean"/> array.
    /// </summary>
    NullableBooleanArray = 63,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Char"/> array.
    /// </summary>
    NullableCharArray = 64,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="SByte"/> array.
    /// </summary>
    NullableSByteArray = 65,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Byte"/> array.
    /// </summary>
    NullableByteArray = 66,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int16"/> array.
    /// </summary>
    NullableInt16Array = 67,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt16"/> array.
    /// </summary>
    NullableUInt16Array = 68,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int32"/> array.
    /// </summary>
    NullableInt32Array = 69,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt32"/> array.
    /// </summary>
    NullableUInt32Array = 70,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Int64"/> array.
    /// </summary>
    NullableInt64Array = 71,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="UInt64"/> array.
    /// </summary>
    NullableUInt64Array = 72,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Single"/> array.
    /// </summary>
    NullableSingleArray = 73,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Double"/> array.
    /// </summary>
    NullableDoubleArray = 74,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="Decimal"/> array.
    /// </summary>
    NullableDecimalArray = 75,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="DateTime"/> array.
    /// </summary>
    NullableDateTimeArray = 76,
    /// <summary>
    /// Represents a <see cref="Nullable"/> <see cref="String"/> array.
    /// </summary>
    NullableStringArray = 78,
    /// <summary>
    /// Represents a proxy action request.
    /// </summary>
    TSFAction = 100,
}

/// <summary>
/// Defines an interface for serializable data types.
/// </summary>
public interface ISerializableDataType : ISupportBinaryImage
{
    /// <summary>
    /// Gets the <see cref="DataType"/> associated with <see cref="DataValue"/>.
    /// </summary>
    DataType DataType { get; }

    /// <summary>
    /// Gets or sets deserialized data value, if any.
    /// </summary>
    object? DataValue { get; set; }
}
