// Stand-in for the Gemstone adapter framework (namespace Gemstone.Timeseries.Adapters): the adapter base
// classes a time-series host loads, with settings from the connection string, parameters filled from
// them, measurement keys parsed from the metadata, and frames published in time order. Not the library's own code.
using System.ComponentModel;
using System.Data;
using System.Text;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.Numeric.EE;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// Marks a property that is read from the connection string.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ConnectionStringParameterAttribute : Attribute;

/// <summary>
/// Marks a method that can be invoked as a command of the adapter.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class AdapterCommandAttribute(string description) : Attribute
{
    public string Description { get; } = description;
}

/// <summary>
/// Names a user interface resource of a class.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class UIResourceAttribute(string assemblyName, string resourceName) : Attribute
{
    public string AssemblyName { get; } = assemblyName;

    public string ResourceName { get; } = resourceName;
}

/// <summary>
/// Kinds of protocol an adapter serves.
/// </summary>
public enum ProtocolType
{
    Frame,
    Measurement
}

/// <summary>
/// Where a protocol is offered in the user interface.
/// </summary>
public enum UIVisibility
{
    Input,
    Output
}

/// <summary>
/// Names the protocol an adapter serves.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class AdapterProtocolAttribute(string acronym, string name, ProtocolType type, UIVisibility visibility) : Attribute
{
    public string Acronym { get; } = acronym;

    public string Name { get; } = name;

    public ProtocolType Type { get; } = type;

    public UIVisibility Visibility { get; } = visibility;
}

/// <summary>
/// Names a user interface resource of a protocol.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class UIAdapterProtocolAttribute(string acronym, string assemblyName, string resourceName) : Attribute
{
    public string Acronym { get; } = acronym;

    public string AssemblyName { get; } = assemblyName;

    public string ResourceName { get; } = resourceName;
}

/// <summary>
/// Reads and writes connection strings: key=value pairs separated by ';', values nested in braces.
/// </summary>
public static class ConnectionStringExtensions
{
    /// <summary>
    /// Parses "key=value; key={nested; value}" into a case-insensitive dictionary.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string? connectionString)
    {
        Dictionary<string, string> settings = new(StringComparer.OrdinalIgnoreCase);
        StringBuilder part = new();
        int depth = 0;

        foreach (char c in (connectionString ?? "") + ";")
        {
            if (c == ';' && depth == 0)
            {
                string pair = part.ToString();
                int split = pair.IndexOf('=');

                if (split > 0)
                {
                    string value = pair[(split + 1)..].Trim();
                    settings[pair[..split].Trim()] = value.StartsWith('{') && value.EndsWith('}') ? value[1..^1] : value;
                }

                part.Clear();
                continue;
            }

            depth += c == '{' ? 1 : c == '}' ? -1 : 0;
            part.Append(c);
        }

        return settings;
    }

    /// <summary>
    /// Joins settings into a connection string, nesting values that hold separators in braces.
    /// </summary>
    public static string JoinKeyValuePairs(this Dictionary<string, string> settings) =>
        string.Join("; ", settings.Select(pair => $"{pair.Key}={(pair.Value.IndexOfAny([';', '=', '{', '}']) >= 0 ? $"{{{pair.Value}}}" : pair.Value)}"));
}

/// <summary>
/// An adapter that a host loads, initializes, starts and stops.
/// </summary>
public interface IAdapter : IDisposable
{
    string Name { get; set; }

    string ConnectionString { get; set; }

    DataSet? DataSource { get; set; }

    MeasurementKey[]? InputMeasurementKeys { get; set; }

    IMeasurement[]? OutputMeasurements { get; set; }

    bool Initialized { get; set; }

    string Status { get; }

    void Initialize();

    void Start();

    void Stop();
}

/// <summary>
/// The base of all adapters.
/// </summary>
public abstract class AdapterBase : IAdapter
{
    private string m_connectionString = "";

    /// <summary>
    /// Occurs when the adapter reports a status message.
    /// </summary>
    public event Action<AdapterBase, MessageLevel, string>? StatusMessage;

    /// <summary>
    /// Occurs when the adapter reports an exception it handled.
    /// </summary>
    public event Action<AdapterBase, MessageLevel, Exception, string?>? ProcessException;

    /// <summary>
    /// Occurs when the adapter puts out new measurements.
    /// </summary>
    public event Action<AdapterBase, ICollection<IMeasurement>>? NewMeasurements;

    public string Name { get; set; } = "";

    public virtual string ConnectionString
    {
        get => m_connectionString;
        set
        {
            m_connectionString = value;
            Settings = value.ParseKeyValuePairs();
        }
    }

    /// <summary>
    /// Gets the settings parsed from <see cref="ConnectionString"/> (case-insensitive keys).
    /// </summary>
    public Dictionary<string, string> Settings { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    public virtual DataSet? DataSource { get; set; }

    public virtual MeasurementKey[]? InputMeasurementKeys { get; set; }

    public virtual IMeasurement[]? OutputMeasurements { get; set; }

    public bool Initialized { get; set; }

    /// <summary>
    /// Gets or sets whether the adapter is running: the host sets it when it starts the adapter.
    /// </summary>
    public bool Enabled { get; set; }

    public virtual bool SupportsTemporalProcessing => false;

    public virtual string ConnectionInfo => "";

    public virtual string Status =>
        $"       Adapter name: {Name}{Environment.NewLine}   Input measurements: {InputMeasurementKeys?.Length ?? 0}{Environment.NewLine}  Output measurements: {OutputMeasurements?.Length ?? 0}{Environment.NewLine}";

    /// <summary>
    /// Fills every <see cref="ConnectionStringParameterAttribute"/> property from <see cref="Settings"/>, or
    /// from its <see cref="DefaultValueAttribute"/>, then parses the input keys and output measurements.
    /// </summary>
    public virtual void Initialize()
    {
        Dictionary<string, string> settings = Settings;

        new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(ConnectionString, this);

        if (settings.TryGetValue("InputMeasurementKeys", out string? inputs))
            InputMeasurementKeys = ParseInputMeasurementKeys(DataSource, true, inputs);

        if (settings.TryGetValue("OutputMeasurements", out string? outputs))
            OutputMeasurements = ParseOutputMeasurements(DataSource, true, outputs);
    }

    public virtual void Start()
    {
    }

    public virtual void Stop()
    {
    }

    public virtual void SetInitializedState(bool initialized) => Initialized = initialized;

    public virtual void ResetStatistics()
    {
    }

    public virtual void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters)
    {
    }

    public virtual string GetShortStatus(int maxLength) => $"{Name} is {(Initialized ? "initialized" : "not initialized")}";

    /// <summary>
    /// Hands measurements to the adapter for processing.
    /// </summary>
    public virtual void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
    }

    protected void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(this, level, status);

    protected void OnProcessException(MessageLevel level, Exception exception, string? message = null) => ProcessException?.Invoke(this, level, exception, message);

    protected void OnNewMeasurements(ICollection<IMeasurement> measurements) => NewMeasurements?.Invoke(this, measurements);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Parses measurement keys from "FILTER table WHERE expression [ORDER BY columns]", or from a list of
    /// signal IDs, "SOURCE:ID" keys and point tags (looked up in the <paramref name="pointTagColumns"/> of
    /// <paramref name="measurementTable"/>) separated by ';' or ','.
    /// </summary>
    public static MeasurementKey[] ParseInputMeasurementKeys(DataSet? dataSource, bool allowSelect, string value, string measurementTable = "ActiveMeasurements", string[]? pointTagColumns = null)
    {
        value = value.Trim();

        if (value.StartsWith("FILTER ", StringComparison.OrdinalIgnoreCase))
        {
            string filter = value[7..].Trim();
            int where = filter.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase);
            string tableName = (where < 0 ? filter : filter[..where]).Trim();
            string expression = where < 0 ? "" : filter[(where + 7)..];
            int orderBy = expression.IndexOf(" ORDER BY ", StringComparison.OrdinalIgnoreCase);
            string sort = orderBy < 0 ? "" : expression[(orderBy + 10)..];

            DataTable table = dataSource?.Tables[tableName] ?? throw new InvalidOperationException($"Metadata table \"{tableName}\" is not available.");
            return table.Select(orderBy < 0 ? expression : expression[..orderBy], sort).Select(KeyOf).ToArray();
        }

        return value.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(entry =>
        {
            if (Guid.TryParse(entry, out Guid signalID))
                return MeasurementKey.LookUpBySignalID(signalID);

            if (MeasurementKey.LookUpBySource(entry) is { } key)
                return key;

            DataTable? table = dataSource?.Tables[measurementTable];
            string escaped = entry.Replace("'", "''");
            DataRow? row = table?.Select(string.Join(" OR ", (pointTagColumns ?? ["PointTag"]).Where(table.Columns.Contains).Select(column => $"{column} = '{escaped}'"))).FirstOrDefault();

            return row is null ? throw new InvalidOperationException($"Measurement \"{entry}\" was not found.") : KeyOf(row);
        }).ToArray();
    }

    /// <summary>
    /// Parses output measurements as <see cref="ParseInputMeasurementKeys"/> parses keys.
    /// </summary>
    public static IMeasurement[] ParseOutputMeasurements(DataSet? dataSource, bool allowSelect, string value, string measurementTable = "ActiveMeasurements") =>
        ParseInputMeasurementKeys(dataSource, allowSelect, value, measurementTable).Select(key => (IMeasurement)new Measurement { Metadata = key.Metadata }).ToArray();

    private static MeasurementKey KeyOf(DataRow row) =>
        row.Table.Columns.Contains("SignalID") && Guid.TryParse(row["SignalID"].ToString(), out Guid signalID) ? MeasurementKey.LookUpBySignalID(signalID) :
        MeasurementKey.LookUpBySource(row["ID"].ToString()!) ?? MeasurementKey.Undefined;
}

/// <summary>
/// The base of adapters that bring measurements into the host.
/// </summary>
public abstract class InputAdapterBase : AdapterBase
{
    protected virtual bool UseAsyncConnect => false;

    public virtual bool IsConnected { get; protected set; }

    public override void Start()
    {
        AttemptConnection();
        IsConnected = true;
    }

    public override void Stop()
    {
        AttemptDisconnection();
        IsConnected = false;
    }

    protected virtual void AttemptConnection()
    {
    }

    protected virtual void AttemptDisconnection()
    {
    }
}

/// <summary>
/// The base of adapters that take measurements out of the host.
/// </summary>
public abstract class OutputAdapterBase : AdapterBase
{
    public virtual bool OutputIsForArchive => false;

    protected virtual bool UseAsyncConnect => false;

    public override void Start() => AttemptConnection();

    public override void Stop() => AttemptDisconnection();

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements) => ProcessMeasurements(measurements.ToArray());

    protected virtual void ProcessMeasurements(IMeasurement[] measurements)
    {
    }

    protected virtual void AttemptConnection()
    {
    }

    protected virtual void AttemptDisconnection()
    {
    }

    protected virtual void ExecuteMetadataRefresh()
    {
    }
}

/// <summary>
/// The base of adapters that see measurements before the others.
/// </summary>
public abstract class FilterAdapterBase : AdapterBase
{
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements) => ProcessMeasurements(measurements);

    protected virtual void ProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
    }
}

/// <summary>
/// The base of adapters that take measurements as they come.
/// </summary>
public abstract class FacileActionAdapterBase : AdapterBase
{
    [ConnectionStringParameter]
    [DefaultValue(30)]
    public int FramesPerSecond { get; set; }
}

/// <summary>
/// The base of adapters that take measurements in frames: the measurements of each time stamp are
/// gathered into one frame, published once, in time order, when a later time stamp arrives or on Stop.
/// </summary>
public abstract class ActionAdapterBase : AdapterBase
{
    private readonly SortedDictionary<long, Frame> m_frames = [];
    private readonly Lock m_lock = new();
    private long m_lastPublished = long.MinValue;

    [ConnectionStringParameter]
    [DefaultValue(30)]
    public int FramesPerSecond { get; set; }

    public string? InputSourceIDs { get; set; }

    public string? OutputSourceIDs { get; set; }

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        lock (m_lock)
        {
            HashSet<MeasurementKey>? inputs = InputMeasurementKeys is { Length: > 0 } keys ? [.. keys] : null;

            foreach (IMeasurement measurement in measurements)
            {
                if (measurement.Timestamp <= m_lastPublished || inputs?.Contains(measurement.Key) == false)
                    continue;

                if (!m_frames.TryGetValue(measurement.Timestamp, out Frame? frame))
                    m_frames[measurement.Timestamp] = frame = new Frame(measurement.Timestamp);

                frame.Measurements[measurement.Key] = measurement;
            }

            PublishFrames(m_frames.Count == 0 ? long.MinValue : m_frames.Keys.Max());
        }
    }

    /// <summary>
    /// Publishes the frames that are still waiting.
    /// </summary>
    public override void Stop()
    {
        lock (m_lock)
            PublishFrames(long.MaxValue);
    }

    /// <summary>
    /// Describes the frames waiting to be published.
    /// </summary>
    public string ExamineQueueState()
    {
        lock (m_lock)
            return $"{m_frames.Count} frames waiting, last published {new Ticks(m_lastPublished == long.MinValue ? 0 : m_lastPublished)}";
    }

    protected abstract void PublishFrame(IFrame frame, int index);

    private void PublishFrames(long before)
    {
        foreach (Frame frame in m_frames.Values.TakeWhile(frame => frame.Timestamp < before).ToArray())
        {
            m_frames.Remove(frame.Timestamp);
            m_lastPublished = frame.Timestamp;
            long ticksPerFrame = Ticks.PerSecond / Math.Max(FramesPerSecond, 1);

            try
            {
                PublishFrame(frame, (int)(frame.Timestamp % Ticks.PerSecond / ticksPerFrame));
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Warning, ex, $"Failed to publish frame {frame.Timestamp}");
            }
        }
    }
}

/// <summary>
/// The base of adapters that calculate measurements from frames.
/// </summary>
public abstract class CalculatedMeasurementBase : ActionAdapterBase
{
    /// <summary>
    /// Gets the signal type of each input measurement key, from the ActiveMeasurements metadata.
    /// </summary>
    public SignalType[]? InputMeasurementKeyTypes { get; private set; }

    public override void Initialize()
    {
        base.Initialize();

        DataTable? measurements = DataSource?.Tables["ActiveMeasurements"];

        InputMeasurementKeyTypes = InputMeasurementKeys?.Select(key =>
            measurements?.Select($"SignalID = '{key.SignalID}'").FirstOrDefault()?["SignalType"] is string type && Enum.TryParse(type, true, out SignalType signalType) ? signalType : SignalType.NONE).ToArray();
    }
}
