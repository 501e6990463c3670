// Stand-in for the Gemstone data library (namespace Gemstone.Data): a database connection opened from
// the [System] ConnectionString setting, here always SQLite through Microsoft.Data.Sqlite. Not the library's own code.
using Gemstone.Configuration;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data;

/// <summary>
/// An open connection to the configuration database.
/// </summary>
public class AdoDataConnection : IDisposable
{
    /// <summary>
    /// Opens the database named by the [System] ConnectionString of <paramref name="settings"/>.
    /// </summary>
    public AdoDataConnection(Settings settings)
    {
        Connection = new SqliteConnection(settings["System"]["ConnectionString"]);
        Connection.Open();
    }

    /// <summary>
    /// Gets the open connection.
    /// </summary>
    public SqliteConnection Connection { get; }

    public void Dispose() => Connection.Dispose();
}

/// <summary>
/// Compares data sets by their content.
/// </summary>
public class DataSetEqualityComparer : IEqualityComparer<System.Data.DataSet>
{
    public static DataSetEqualityComparer Default { get; } = new();

    public bool Equals(System.Data.DataSet? x, System.Data.DataSet? y) =>
        ReferenceEquals(x, y) || x is not null && y is not null && Xml(x) == Xml(y);

    public int GetHashCode(System.Data.DataSet obj) => Xml(obj).GetHashCode();

    private static string Xml(System.Data.DataSet dataSet)
    {
        using StringWriter writer = new();
        dataSet.WriteXml(writer, System.Data.XmlWriteMode.WriteSchema);
        return writer.ToString();
    }
}
