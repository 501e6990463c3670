/*
 * Brings the configuration database up to date, copies the measurement, phasor and device tables
 * and the adapter views into memory, then creates each adapter by reflection from its assembly and
 * type name. Every published batch goes through Route, which prints action adapters' output and
 * passes measurements to the other initialized action and output adapters, filtered by their input
 * keys. Start-up runs in stages: all adapters initialize in parallel, waiting adapters start on
 * their own, the rest start after the proxy flag is set, and replays start last. Shutdown stops
 * and disposes the adapters in reverse load order.
 */
using System.Data;
using System.Globalization;
using System.Reflection;
using Devices;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Diagnostics;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using GemstoneProxyAdapters;
using Microsoft.Data.Sqlite;

namespace Host;

/// <summary>
/// Does the host's part for the adapters: migrates the configuration database, loads the metadata and
/// the adapters from it, initializes and starts them, and routes their measurements.
/// </summary>
public static class AdapterHost
{
    /// <summary>
    /// The order sets the load order, so the reversed loop at shutdown stops inputs, then actions,
    /// then outputs.
    /// </summary>
    private static readonly string[] s_adapterViews = ["IaonOutputAdapter", "IaonActionAdapter", "IaonInputAdapter"];

    /// <summary>
    /// Runs the program on <paramref name="settingsFile"/> until every replay input is done or
    /// <paramref name="cancellationToken"/> is cancelled; prints each measurement an action adapter puts
    /// out to <paramref name="output"/> and the adapters' messages to <paramref name="log"/>.
    /// </summary>
    public static void Run(string settingsFile, TextWriter output, TextWriter log, CancellationToken cancellationToken)
    {
        Settings settings = Settings.Load(settingsFile);
        // Must come before the queries below, which read tables and views that the migrations
        // create.
        SchemaMigrations.MigrateUp(settings["System"]["ConnectionString"]);

        DataSet dataSource;
        List<(string view, DataRow row)> rows = [];

        // Everything is copied into memory so the connection closes before any adapter runs;
        // adapters see only the DataSet.
        using (AdoDataConnection database = new(settings))
        {
            dataSource = new DataSet();
            dataSource.Tables.Add(Query(database, "SELECT * FROM ActiveMeasurement", "ActiveMeasurements"));
            dataSource.Tables.Add(Query(database, "SELECT * FROM PhasorValues", "PhasorValues"));
            dataSource.Tables.Add(Query(database, "SELECT * FROM Device", "Device"));

            foreach (string view in s_adapterViews)
                rows.AddRange(Query(database, $"SELECT * FROM {view}", view).Rows.Cast<DataRow>().Select(row => (view, row)));
        }

        foreach (DataRow row in dataSource.Tables["ActiveMeasurements"]!.Rows)
        {
            // An ID such as "PPA:12" gives source "PPA" and index 12; an ID without a colon or
            // with a non-numeric index throws and ends the run.
            string[] id = row["ID"].ToString()!.Split(':');
            MeasurementKey.CreateOrUpdate(Guid.Parse(row["SignalID"].ToString()!), id[0], ulong.Parse(id[1]), row["PointTag"].ToString());
        }

        List<(AdapterBase adapter, string view)> adapters = [];

        foreach ((string view, DataRow row) in rows)
        {
            string name = row["AdapterName"].ToString()!, typeName = row["TypeName"].ToString()!;

            // A row without a type name is logged and left out of loading, routing and shutdown.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                log.WriteLine($"[{name}] skipped: served by a protocol library that is not part of this program");
                continue;
            }

            AdapterBase adapter;

            try
            {
                // A missing assembly or type throws into the catch below, which skips only this
                // row.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, row["AssemblyName"].ToString()!));
                adapter = (AdapterBase)Activator.CreateInstance(assembly.GetType(typeName, true)!)!;
            }
            catch (Exception ex)
            {
                log.WriteLine($"[{name}] skipped: {typeName} could not be created ({ex.Message})");
                continue;
            }

            adapter.Name = name;
            adapter.ConnectionString = row["ConnectionString"].ToString() ?? "";
            adapter.DataSource = dataSource;
            // The handlers are attached before Initialize, so messages raised during
            // initialization are logged too.
            adapter.StatusMessage += (source, level, message) => log.WriteLine($"[{source.Name}] {level}: {message}");
            adapter.ProcessException += (source, level, ex, message) => log.WriteLine($"[{source.Name}] {level}: {message ?? ex.Message} ({ex.GetType().Name}: {ex.Message})");
            adapters.Add((adapter, view));
        }

        // Input adapters are left out, so they never receive measurements; every handler below
        // captures this array.
        AdapterBase[] receivers = adapters.Where(item => item.view != "IaonInputAdapter").Select(item => item.adapter).ToArray();

        // Only action adapters get the output writer; other adapters pass null, so their
        // measurements are routed but not printed.
        foreach ((AdapterBase adapter, string view) in adapters)
            adapter.NewMeasurements += (source, measurements) => Route(source, measurements, view == "IaonActionAdapter" ? output : null, receivers, log);

        // Adapters that wait on others (InitializationTimeout=-1) start once they have initialized and
        // do not hold up the rest; the replays, standing in for outside sources, start when all are up.
        List<Task> ready = [], started = [];

        foreach ((AdapterBase adapter, _) in adapters)
        {
            // Initialized becomes true only if Initialize returns without throwing, and Route
            // skips receivers until it does.
            Task initialized = Task.Run(() =>
            {
                adapter.Initialize();
                adapter.Initialized = true;
            });

            // A failure is only logged; the adapter stays uninitialized, so it is not started by
            // the loops below.
            initialized.ContinueWith(task => log.WriteLine($"[{adapter.Name}] initialization failed: {task.Exception?.InnerException?.Message}"), TaskContinuationOptions.OnlyOnFaulted);

            if (IsWaiting(adapter))
                started.Add(initialized.ContinueWith(_ => Start(adapter), TaskContinuationOptions.OnlyOnRanToCompletion));
            else
                ready.Add(initialized);
        }

        // Waits at most 30 seconds. An adapter still initializing at that point is not started by
        // the next loop.
        Wait(ready, TimeSpan.FromSeconds(30), cancellationToken);

        // The adapter loader is initialized: proxies of remote adapters may now initialize.
        STTPSubscriberProxy.GSFProxyHostInitialized = true;

        foreach ((AdapterBase adapter, _) in adapters.Where(item => item.adapter.Initialized && item.adapter is not ReplayInputAdapter && !IsWaiting(item.adapter)))
            Start(adapter);

        Wait(started, TimeSpan.FromSeconds(60), cancellationToken);
        // Only initialized replays are started and awaited, because a replay that never starts
        // never completes.
        ReplayInputAdapter[] replays = adapters.Select(item => item.adapter).OfType<ReplayInputAdapter>().Where(replay => replay.Initialized).ToArray();

        foreach (ReplayInputAdapter replay in replays)
            Start(replay);

        try
        {
            if (replays.Length > 0)
            {
                // Ends when every replay has finished reading or failed. Cancellation throws
                // OperationCanceledException, which is caught below.
                Task.WaitAll(replays.Select(replay => replay.Completion).ToArray(), cancellationToken);

                // Let the adapters finish what the replays handed them
                SpinWait.SpinUntil(() => !LongSynchronizedOperation.AnyRunning || cancellationToken.IsCancellationRequested, TimeSpan.FromSeconds(60));
            }
            else if (adapters.Count > 0)
            {
                // With no replays the host runs until the token is cancelled; with no adapters it
                // goes straight to shutdown.
                cancellationToken.WaitHandle.WaitOne();
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Stop in the reverse order of loading: inputs, then actions, then outputs
        foreach ((AdapterBase adapter, _) in Enumerable.Reverse(adapters))
        {
            try
            {
                // A failing Stop is logged, so the remaining adapters still stop, and Dispose runs
                // either way.
                adapter.Stop();
            }
            catch (Exception ex)
            {
                log.WriteLine($"[{adapter.Name}] stop failed: {ex.Message}");
            }

            adapter.Dispose();
        }
    }

    private static void Wait(List<Task> tasks, TimeSpan timeout, CancellationToken cancellationToken)
    {
        try
        {
            // A timeout returns without throwing; faults and cancellation are swallowed, so the
            // caller goes on with whatever finished.
            Task.WaitAll(tasks.ToArray(), (int)timeout.TotalMilliseconds, cancellationToken);
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException)
        {
        }
    }

    private static void Start(AdapterBase adapter)
    {
        adapter.Enabled = true;
        adapter.Start();
    }

    private static bool IsWaiting(AdapterBase adapter) =>
        adapter.Settings.TryGetValue("InitializationTimeout", out string? timeout) && timeout.Trim() == "-1";

    private static void Route(AdapterBase source, ICollection<IMeasurement> measurements, TextWriter? output, AdapterBase[] receivers, TextWriter log)
    {
        if (output is not null)
        {
            // The lock keeps each batch's lines together when several adapters publish at once.
            lock (output)
            {
                foreach (IMeasurement measurement in measurements)
                    output.WriteLine(measurement is AlarmMeasurement alarm ?
                        $"{measurement.Key} {(DateTime)measurement.Timestamp:O} {measurement.Value.ToString(CultureInfo.InvariantCulture)} alarm {alarm.AlarmID} {alarm.EventType} {alarm.Details}" :
                        $"{measurement.Key} {(DateTime)measurement.Timestamp:O} {measurement.Value.ToString(CultureInfo.InvariantCulture)}");
            }
        }

        foreach (AdapterBase receiver in receivers.Where(receiver => receiver != source && receiver.Initialized))
        {
            // A receiver without input keys takes the whole batch. With keys {A:1}, a batch of A:1
            // and A:2 delivers only A:1.
            HashSet<MeasurementKey>? keys = receiver.InputMeasurementKeys is { Length: > 0 } inputs ? [.. inputs] : null;
            IMeasurement[] selected = measurements.Where(measurement => keys?.Contains(measurement.Key) ?? true).ToArray();

            if (selected.Length == 0)
                continue;

            try
            {
                // One receiver's exception is logged and does not stop delivery to the rest.
                receiver.QueueMeasurementsForProcessing(selected);
            }
            catch (Exception ex)
            {
                log.WriteLine($"[{receiver.Name}] {MessageLevel.Error}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Reads a query into a table, typing each column by its declared type or else by its values.
    /// </summary>
    private static DataTable Query(AdoDataConnection database, string sql, string tableName)
    {
        using SqliteCommand command = new(sql, database.Connection);
        using SqliteDataReader reader = command.ExecuteReader();

        DataTable table = new(tableName);
        // Rows are buffered first because a column's type depends on all of its values.
        List<object[]> values = [];

        while (reader.Read())
        {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            values.Add(row);
        }

        for (int i = 0; i < reader.FieldCount; i++)
        {
            // Declared types containing DEC, REAL, DOUB or FLOA give double. Otherwise integers
            // mixed with at least one double give double, integers alone give long unless the
            // column is declared TEXT, and anything else, including all-null columns, gives
            // string.
            string declared = reader.GetDataTypeName(i).ToUpperInvariant();
            object[] column = values.Select(row => row[i]).Where(value => value is not DBNull).ToArray();

            table.Columns.Add(reader.GetName(i),
                declared.Contains("DEC") || declared.Contains("REAL") || declared.Contains("DOUB") || declared.Contains("FLOA") || (column.Length > 0 && column.All(value => value is long or double) && column.Any(value => value is double)) ? typeof(double) :
                column.Length > 0 && column.All(value => value is long) && !declared.Contains("TEXT") ? typeof(long) : typeof(string));
        }

        foreach (object[] row in values)
            table.Rows.Add(row.Select((value, i) => value is DBNull || table.Columns[i].DataType != typeof(string) ? value : Convert.ToString(value, CultureInfo.InvariantCulture)).ToArray());

        return table;
    }
}
