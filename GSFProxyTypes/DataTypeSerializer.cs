using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.IO.Parsing;
using System;
using System.Linq;
using System.Reflection;

namespace GSFProxyTypes;

/// <summary>
/// Serialization methods for common proxy data types
/// </summary>
public static class DataTypeSerializer
{
    #region [ Generic Type Serializer ]
    
    /// <summary>
    /// Serializes an <see cref="ISerializableDataType"/> into a generic <see cref="RPCPackage"/>.
    /// </summary>
    /// <typeparam name="T">Data type to serialize.</typeparam>
    /// <param name="value"><see cref="ISerializableDataType"/>.</param>
    /// <param name="callID">A unique message identifier for this serialized package.</param>
    /// <returns>Generic <see cref="RPCPackage"/> representing the passed-in <see cref="ISerializableDataType"/>.</returns>
    public static RPCPackage Serialize<T>(this T value, uint callID) where T : ISerializableDataType =>
        new()
        {
            CallID = callID,
            DataType = (ushort)value.DataType,
            Payload = value.BinaryImage()
        };

    /// <summary>
    /// Deserializes a generic <see cref="RPCPackage"/> into an <see cref="ISerializableDataType"/>.
    /// </summary>
    /// <typeparam name="T"><see cref="ISerializableDataType"/> to deserialize to.</typeparam>
    /// <param name="package">Generic <see cref="RPCPackage"/> to deserialize.</param>
    /// <returns><see cref="ISerializableDataType"/> of type <typeparamref name="T"/>.</returns>
    /// <exception cref="InvalidOperationException">Thrown when a data mismatch between datatypes occurs.</exception>
    public static T Deserialize<T>(this RPCPackage package) where T : ISerializableDataType, new()
    {
        if (package.DataType == (ushort)DataType.Exception)
        {
            ExceptionDataType exceptionDataType = new();

            exceptionDataType.ParseBinaryImage(package.Payload, 0, package.Payload.Length);

            Exception? exception = null;

            try
            {
                Type? exceptionType = Type.GetType(exceptionDataType.TypeName, FindLoadedAssembly, null, false);

                if (exceptionType is null || !typeof(Exception).IsAssignableFrom(exceptionType))
                    exceptionType = typeof(Exception);

                exception = Activator.CreateInstance(exceptionType, exceptionDataType.ErrorMessage) as Exception;
            }
            catch (Exception ex) 
            {
                Logger.SwallowException(new InvalidOperationException($"Failed to create proxy exception of type \"{exceptionDataType.TypeName}\". Defaulting to base Exception type.", ex));
            }

            throw exception ?? new Exception(exceptionDataType.ErrorMessage);
        }

        T value = new();

        if (package.DataType != (ushort)value.DataType)
            throw new InvalidOperationException($"Mismatched data type. Expected: {value.DataType}, Received: {(DataType)package.DataType}");

        value.ParseBinaryImage(package.Payload, 0, package.Payload.Length);

        return value;
    }

    /// <summary>
    /// Resolves an assembly name only against assemblies already loaded in the current application domain.
    /// </summary>
    private static Assembly? FindLoadedAssembly(AssemblyName name) =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => AssemblyName.ReferenceMatchesDefinition(name, assembly.GetName()));

    #endregion
}
