/*
 * Round-trips every serializable data type through RPCPackage binary images and checks how
 * exception packages and bad images are handled. s_types finds the concrete types by reflection.
 * Sample and MakeArray build a test value for each type's Value, RoundTrip serializes it with call
 * ID 42 and parses it back, and Invoke calls the generic RoundTrip for a type known only at run
 * time.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Gemstone.IO.Parsing;
using GSFProxyTypes;

namespace Tests.DataTypes;

public class DataTypeTests
{
    private static readonly Type[] s_types = typeof(RPCPackage).Assembly.GetTypes()
        .Where(type => typeof(ISerializableDataType).IsAssignableFrom(type) && type is { IsClass: true, IsAbstract: false })
        .ToArray();

    /// <summary>
    /// Signed and floating-point targets get -117.5 and the other types get 201, which fits in a
    /// byte. Convert.ChangeType rounds -117.5 to even, so an int sample is -118. The 7 extra ticks
    /// check that full tick precision survives.
    /// </summary>
    private static object? Sample(Type type, bool withNull) => type switch
    {
        _ when type.IsArray => MakeArray(type.GetElementType()!, withNull),
        _ when Nullable.GetUnderlyingType(type) is { } inner => withNull ? null : Sample(inner, false),
        _ when type == typeof(string) => withNull ? null : "Grüße, 東京 ✓",
        _ when type == typeof(bool) => true,
        _ when type == typeof(char) => 'é',
        _ when type == typeof(decimal) => -12345.6789m,
        _ when type == typeof(DateTime) => new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Utc).AddTicks(7),
        _ => Convert.ChangeType(type == typeof(sbyte) || type == typeof(short) || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) ? -117.5 : 201, type)
    };

    private static Array MakeArray(Type element, bool withNull)
    {
        bool nullable = !element.IsValueType || Nullable.GetUnderlyingType(element) is not null;
        // When nulls are wanted and the element can hold one, a third slot is added and left at
        // its default of null. For example, a string[] with nulls becomes [sample, sample, null].
        Array array = Array.CreateInstance(element, withNull && nullable ? 3 : 2);
        array.SetValue(Sample(element, false), 0);
        array.SetValue(Sample(element, false), 1);
        return array;
    }

    /// <summary>
    /// Null when the type has neither a Value field nor a Value property; the round-trip test uses
    /// that to skip such types.
    /// </summary>
    private static Type ValueType(Type type) =>
        (type.GetField("Value")?.FieldType ?? type.GetProperty("Value")?.PropertyType)!;

    private static T RoundTrip<T>(T value) where T : ISerializableDataType, new()
    {
        byte[] image = value.Serialize(42).BinaryImage();
        RPCPackage package = new();
        // The parse must consume exactly the serialized length and restore the call ID before the
        // payload is deserialized.
        Assert.Equal(image.Length, package.ParseBinaryImage(image, 0, image.Length));
        Assert.Equal(42u, package.CallID);
        return package.Deserialize<T>();
    }

    private static object Invoke(string name, Type type, object value)
    {
        try
        {
            return typeof(DataTypeTests).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type).Invoke(null, [value])!;
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the inner exception with its original stack, so failures inside RoundTrip
            // surface as themselves. The bare throw after it only satisfies the compiler's
            // return-path check.
            ExceptionDispatchInfo.Capture(ex.InnerException!).Throw();
            throw;
        }
    }

    [Fact]
    public void EveryDataTypeHasExactlyOneClass()
    {
        // Both lists are sorted, so a DataType value that no class claims, or that two classes
        // claim, makes them differ.
        DataType[] covered = s_types.Select(type => ((ISerializableDataType)Activator.CreateInstance(type)!).DataType).Order().ToArray();
        Assert.Equal(Enum.GetValues<DataType>().Order(), covered);
    }

    [Fact]
    public void ScalarNullableAndArrayValuesRoundTrip()
    {
        foreach (Type type in s_types.Where(type => ValueType(type) is not null))
        {
            // Only types whose name starts with Nullable are also tried with a null value or a
            // null element.
            foreach (bool withNull in type.Name.StartsWith("Nullable") ? [false, true] : new[] { false })
            {
                ISerializableDataType value = (ISerializableDataType)Activator.CreateInstance(type)!;
                object? expected = Sample(ValueType(type), withNull);
                value.DataValue = expected;
                ISerializableDataType parsed = (ISerializableDataType)Invoke(nameof(RoundTrip), type, value);
                // Boxed scalars compare by Equals, but arrays only match element by element, hence
                // the SequenceEqual fallback.
                Assert.True(Equals(expected, parsed.DataValue) || expected is Array a && parsed.DataValue is Array b && a.Cast<object>().SequenceEqual(b.Cast<object>()),
                    $"{type.Name} ({(withNull ? "with" : "without")} null) came back as {parsed.DataValue}");
            }
        }
    }

    [Fact]
    public void EmptyArraysAndActionsRoundTrip()
    {
        // Default-constructed array types come back with empty, non-null Value collections, and
        // VoidDataType has a zero-length payload.
        Assert.Empty(RoundTrip(new NullableStringArrayDataType()).Value);
        Assert.Empty(RoundTrip(new DoubleArrayDataType()).Value);
        Assert.Equal(0, RoundTrip(new VoidDataType()).BinaryLength);

        // The non-ASCII parameter and the empty last parameter must both come back unchanged and
        // in place.
        TSFActionDataType action = RoundTrip(new TSFActionDataType { Action = "ExecuteFunction", Parameters = ["PI", "ReadBuffer", "ü", ""] });
        Assert.Equal("ExecuteFunction", action.Action);
        Assert.Equal(["PI", "ReadBuffer", "ü", ""], action.Parameters);
    }

    [Fact]
    public void ExceptionPackageThrowsTheNamedType()
    {
        RPCPackage named = new ExceptionDataType { TypeName = typeof(ArgumentException).FullName!, ErrorMessage = "bad argument" }.Serialize(1);
        Assert.Equal("bad argument", Assert.Throws<ArgumentException>(() => named.Deserialize<BooleanDataType>()).Message);

        RPCPackage unknown = new ExceptionDataType { TypeName = "No.Such.Exception", ErrorMessage = "lost" }.Serialize(2);
        // An unknown type name falls back to a plain Exception carrying the message; Assert.Throws
        // demands that exact type.
        Exception ex = Assert.Throws<Exception>(() => unknown.Deserialize<BooleanDataType>());
        Assert.Equal("lost", ex.Message);
    }

    [Fact]
    public void MismatchedOrTruncatedImagesAreRejected()
    {
        RPCPackage package = new Int32DataType { Value = 5 }.Serialize(3);
        // Deserializing into a type other than the serialized one throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => package.Deserialize<Int64DataType>());

        byte[] image = new StringDataType { Value = "truncated" }.Serialize(4).BinaryImage();
        byte[] truncated = image[..^3];
        Assert.ThrowsAny<ArgumentException>(() => new RPCPackage().ParseBinaryImage(truncated, 0, truncated.Length));
        // Dropping three trailing bytes, or passing less than FixedLength, must be rejected with
        // an ArgumentException or a subclass of it.
        Assert.ThrowsAny<ArgumentException>(() => new RPCPackage().ParseBinaryImage(image, 0, RPCPackage.FixedLength - 1));

        // The stored count needs more bytes than the given length, though the buffer holds them.
        foreach (Type type in s_types.Where(type => ValueType(type) is { IsArray: true }))
        {
            ISerializableDataType array = (ISerializableDataType)Activator.CreateInstance(type)!;
            array.DataValue = Sample(ValueType(type), false);
            byte[] whole = array.BinaryImage();
            Assert.ThrowsAny<ArgumentException>(() => array.ParseBinaryImage(whole, 0, whole.Length - 1));
        }
    }
}
