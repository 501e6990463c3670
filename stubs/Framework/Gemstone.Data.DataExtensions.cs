// Stand-in for the Gemstone data extensions (namespace Gemstone.Data.DataExtensions). Not the library's own code.
using System.Data;
using Gemstone.Data.Model;

namespace Gemstone.Data.DataExtensions;

/// <summary>
/// Extensions of <see cref="DataRow"/>.
/// </summary>
public static class DataExtensions
{
    /// <summary>
    /// Returns the value of column <paramref name="field"/> as <typeparamref name="T"/>; default for a null value.
    /// </summary>
    public static T? ConvertField<T>(this DataRow row, string field) =>
        (T?)DataValue.Convert(row[field], typeof(T));
}
