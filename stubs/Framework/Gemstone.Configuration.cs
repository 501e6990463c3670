// Stand-in for the Gemstone configuration library (namespace Gemstone.Configuration): the program's
// INI-style settings file, whose name the start program gives, and the connection string parser.
// Not the library's own code.
using System.ComponentModel;
using System.Reflection;
using Gemstone.Data.Model;
using Gemstone.Timeseries.Adapters;

namespace Gemstone.Configuration;

/// <summary>
/// Fills the properties marked with <typeparamref name="TAttribute"/> from a connection string.
/// </summary>
public class ConnectionStringParser<TAttribute> where TAttribute : Attribute
{
    /// <summary>
    /// Sets each marked property of <paramref name="instance"/> to its setting in
    /// <paramref name="connectionString"/> (keys case-insensitive), or else to its <see cref="DefaultValueAttribute"/>.
    /// </summary>
    public void ParseConnectionString(string connectionString, object instance)
    {
        Dictionary<string, string> settings = connectionString.ParseKeyValuePairs();

        foreach (PropertyInfo property in instance.GetType().GetProperties().Where(property => property.CanWrite && property.IsDefined(typeof(TAttribute))))
        {
            if (settings.TryGetValue(property.Name, out string? setting))
                property.SetValue(instance, DataValue.Convert(setting, property.PropertyType));
            else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                property.SetValue(instance, DataValue.Convert(defaultValue.Value, property.PropertyType));
        }
    }
}

/// <summary>
/// Settings of the program, by section and key (case-insensitive).
/// </summary>
public class Settings
{
    private readonly Dictionary<string, Dictionary<string, string>> m_sections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the settings that the program was started with.
    /// </summary>
    public static Settings Instance { get; private set; } = new();

    /// <summary>
    /// Gets the keys and values of <paramref name="section"/>.
    /// </summary>
    public Dictionary<string, string> this[string section]
    {
        get
        {
            if (!m_sections.TryGetValue(section, out Dictionary<string, string>? values))
                m_sections[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return values;
        }
    }

    /// <summary>
    /// Reads the settings file <paramref name="fileName"/> into <see cref="Instance"/>.
    /// </summary>
    public static Settings Load(string fileName)
    {
        Settings settings = new();
        Dictionary<string, string> section = settings[""];

        foreach (string line in File.ReadLines(fileName).Select(line => line.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
                section = settings[line[1..^1].Trim()];
            else if (line.Length > 0 && !line.StartsWith(';') && !line.StartsWith('#') && line.IndexOf('=') is > 0 and int split)
                section[line[..split].Trim()] = line[(split + 1)..].Trim();
        }

        return Instance = settings;
    }
}
