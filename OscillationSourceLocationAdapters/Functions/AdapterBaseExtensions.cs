using Gemstone;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace OscillationSourceLocationAdapters.Functions
{
    /// <summary>
    /// Extensions for an adapter base.
    /// </summary>
    public static class AdapterBaseExtensions
    {
        /// <summary>
        /// Loads the settings of the <see cref="ActionAdapterBase"/> on which this method was called into its connection string parameters.
        /// </summary>
        /// <typeparam name="T">any action adapter.</typeparam>
        public static void InitializeParameters<T>(this ActionAdapterBase source)
            where T : ActionAdapterBase
        {
            // Properties declared on T are excluded, so only the settings added by the derived
            // adapter are filled here.
            List<PropertyInfo> propertiesBase = typeof(T).GetProperties().ToList();
            // Only properties marked with ConnectionStringParameterAttribute are considered.
            IEnumerable<PropertyInfo> properties = source.GetType().GetProperties()
                .Where(p => p.GetCustomAttributes<ConnectionStringParameterAttribute>().Any())
                .Where(p => propertiesBase.FindIndex(pB => string.Equals(pB.Name, p.Name)) < 0);
            // Pull parameters into device.
            Dictionary<string, string> settings = source.Settings;
            foreach (PropertyInfo info in properties)
            {
                try
                {
                    // Lookup is by property name, and matches depend on the key comparer of
                    // Settings.
                    if (!settings.TryGetValue(info.Name, out string? setting))
                    {
                        // Missing setting; a default value is applied below if one exists, otherwise this is rethrown.
                        throw new ArgumentNullException($"{info.Name} is missing from Settings - Example: framesPerSecond=30; lagTime=3; leadTime=1");
                    }

                    object? value = null;
                    // Enum parsing is case-sensitive and throws on unknown names. Any exception
                    // other than ArgumentNullException escapes without a default being applied.
                    if (info.PropertyType.IsEnum)
                    {
                        info.SetValue(source, Enum.Parse(info.PropertyType, setting));
                        continue;
                    }
                    else if (string.Equals(info.PropertyType.Name, "String", StringComparison.OrdinalIgnoreCase))
                    {
                        value = setting;
                    }
                    else
                    {
                        // Find any type that has its own parse method.
                        MethodInfo? parseMethod = info.PropertyType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) });
                        if (parseMethod is null)
                        {
                            throw new SettingsPropertyWrongTypeException($"{info.Name} is unable to be parsed by initialization function.");
                        }
                        else
                        {
                            value = parseMethod.Invoke(null, new object[] { setting });
                        }
                    }

                    info.SetValue(source, value);
                }
                catch (ArgumentNullException)
                {
                    // In the event the parameter is not positional, set the value to the specified default value if it exists.
                    DefaultValueAttribute? valueAttribute = info.GetCustomAttribute<DefaultValueAttribute>();
                    // Without a DefaultValueAttribute, a missing setting stops initialization by
                    // rethrowing.
                    if (valueAttribute is null) throw;
                    // The default is assigned as is, so its type must match the property type.
                    info.SetValue(source, valueAttribute.Value);
                }
            }
        }
    }
}
