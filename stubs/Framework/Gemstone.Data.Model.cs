// Stand-in for the Gemstone data model library (namespace Gemstone.Data.Model): records read from the
// configuration database by property name, and the event type attribute. Not the library's own code.
using System.Data;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data.Model;

/// <summary>
/// Names the event type that details of this class describe.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class EventTypeAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Marks the details of an event.
/// </summary>
public interface IEventType;

/// <summary>
/// Reads records of <typeparamref name="T"/> from the table or view named like the class.
/// </summary>
public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
{
    private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties().Where(property => property.CanWrite).ToArray();

    /// <summary>
    /// Returns the first record that matches <paramref name="filter"/>, whose {0}, {1}, … stand for
    /// <paramref name="parameters"/>; null when none does.
    /// </summary>
    public T? QueryRecordWhere(string filter, params object?[] parameters)
    {
        using SqliteCommand command = connection.Connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {typeof(T).Name} WHERE {string.Format(filter, parameters.Select((_, index) => (object)$"@p{index}").ToArray())} LIMIT 1";

        for (int i = 0; i < parameters.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", ToDatabaseValue(parameters[i]));

        using SqliteDataReader reader = command.ExecuteReader();

        if (!reader.Read())
            return null;

        T record = new();

        foreach (PropertyInfo property in s_properties)
        {
            int ordinal = Enumerable.Range(0, reader.FieldCount).FirstOrDefault(i => reader.GetName(i).Equals(property.Name, StringComparison.OrdinalIgnoreCase), -1);

            if (ordinal >= 0)
                property.SetValue(record, DataValue.Convert(reader.GetValue(ordinal), property.PropertyType));
        }

        return record;
    }

    /// <summary>
    /// Returns a function that makes a record from a row with columns named like its properties.
    /// </summary>
    public static Func<DataRow, T> LoadRecordFunction() => row =>
    {
        T record = new();

        foreach (PropertyInfo property in s_properties.Where(property => row.Table.Columns.Contains(property.Name)))
            property.SetValue(record, DataValue.Convert(row[property.Name], property.PropertyType));

        return record;
    };

    private static object ToDatabaseValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => guid.ToString(),
        _ => value
    };
}

/// <summary>
/// Conversion of database values.
/// </summary>
internal static class DataValue
{
    /// <summary>
    /// Converts a database value to <paramref name="type"/>; null and DBNull give its default.
    /// </summary>
    public static object? Convert(object? value, Type type)
    {
        Type target = Nullable.GetUnderlyingType(type) ?? type;

        if (value is null or DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;

        if (target == typeof(Guid))
            return Guid.Parse(value.ToString()!);

        if (target == typeof(DateTime))
            return value is DateTime dateTime ? dateTime : DateTime.Parse(value.ToString()!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        if (target == typeof(bool))
            return value is string text ? text is "1" || bool.Parse(text) : System.Convert.ToInt64(value) != 0;

        return target.IsEnum ? Enum.Parse(target, value.ToString()!, true) : System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
