using Host;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A configuration database in a folder of its own, migrated by the start program, and runs of the
/// start program on it.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public TestHost()
    {
        Directory.CreateDirectory(Folder);
        SettingsFile = Path.Combine(Folder, "settings.ini");
        File.WriteAllText(SettingsFile, $"[System]\nConnectionString=Data Source={Path.Combine(Folder, "config.db")};Pooling=False\n");
        Run();
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), $"host-{Guid.NewGuid():N}");

    public string SettingsFile { get; }

    public string Log { get; private set; } = "";

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>
    /// Runs the start program until its replays are done and returns what it printed.
    /// </summary>
    public string Run(CancellationToken stop = default)
    {
        StringWriter output = new(), log = new();
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        AdapterHost.Run(SettingsFile, output, log, timeout.Token);
        Log = log.ToString();
        return output.ToString();
    }

    /// <summary>
    /// Loads the example configuration with only the named custom adapters enabled, reading its
    /// files from this host's folder.
    /// </summary>
    public void LoadExample(params string[] adapters)
    {
        Execute(File.ReadAllText(ExampleFile("config.sql")));

        foreach (string table in new[] { "CustomInputAdapter", "CustomActionAdapter", "CustomOutputAdapter" })
            Execute($"UPDATE {table} SET Enabled = AdapterName IN ('{string.Join("', '", adapters)}'), ConnectionString = replace(ConnectionString, 'example/', '{Folder}/')");
    }

    /// <summary>
    /// Gets the path of a file of the repository's example folder.
    /// </summary>
    public static string ExampleFile(string name)
    {
        string folder = AppContext.BaseDirectory;

        while (!File.Exists(Path.Combine(folder, "Adapters.sln")))
            folder = Path.GetDirectoryName(folder)!;

        return Path.Combine(folder, "example", name);
    }

    public string WriteFile(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public void Execute(string sql)
    {
        using SqliteConnection connection = new($"Data Source={Path.Combine(Folder, "config.db")};Pooling=False");
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        command.ExecuteNonQuery();
    }

    public List<object?[]> Query(string sql)
    {
        using SqliteConnection connection = new($"Data Source={Path.Combine(Folder, "config.db")};Pooling=False");
        connection.Open();
        using SqliteCommand command = new(sql, connection);
        using SqliteDataReader reader = command.ExecuteReader();
        List<object?[]> rows = [];

        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());

        return rows;
    }
}
