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
