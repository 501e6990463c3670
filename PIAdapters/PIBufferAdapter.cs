using System.Globalization;
using System.ComponentModel;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Timeseries.Adapters;
using GemstoneProxyAdapters;
using GSFProxyTypes;

namespace PIAdapters;

/// <summary>
/// Defines an adapter for reading OSI-PI Buffer from an OSI-PI historian.
/// </summary>
[Description("OSI-PI Buffer: Provides buffered measurements from an OSI-PI server using AF-SDK.")]
public class PIBufferAdapter : ProxyInputAdapterBase
{
    #region [ Members ]

    #region [ Properties ]

    /// <summary>
    /// Assembly name constant to load a external proxy adapter.
    /// </summary>
    public override string RemoteAssemblyName => "PIAdapters.dll";

    /// <summary>
    /// Type name constant to load a external proxy adapter.
    /// </summary>
    public override string RemoteTypeName => "PIAdapters.PIBufferInputAdapter";

    /// <summary>
    /// Gets or sets the name of the PI user id for the
    /// <see cref="PIBufferAdapter"/> connection.
    /// </summary>
    [ConnectionStringParameter,
     DefaultValue(""),
     Description("Defines the name of the PI user ID for the adapter's PI connection.")]
    public string UserName { get; set; }

    /// <summary>
    /// Gets or sets the password used for the <see cref="PIBufferAdapter"/>
    /// connection.
    /// </summary>
    [ConnectionStringParameter,
     DefaultValue(""),
     Description("Defines the password used for the adapter's PI connection.")]
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets the operation timeout period, in milliseconds, to use for the PI server connection.
    /// </summary>
    [ConnectionStringParameter,
    DefaultValue(30000),
    Description("Defines the timeout interval (in milliseconds) for the adapter's connection")]
    public int ConnectTimeout { get; set; }

    /// <summary>
    /// Gets or sets currently defined <see cref="Gemstone.Timeseries.IMeasurement"/>
    /// values of the adapter.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override Gemstone.Timeseries.IMeasurement[] OutputMeasurements
    {
        // Overridden only to hide the property from editors; storage stays in the base class.
        get => base.OutputMeasurements;
        set => base.OutputMeasurements = value;
    }

    /// <summary>
    /// Gets or sets the name of the PI server for the
    /// <see cref="PIBufferAdapter"/> connection.
    /// </summary>
    [ConnectionStringParameter,
     Description("Defines the name of the PI server for the adapter's PI connection.")]
    public string ServerName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the paging factor to use for when querying archive data from the PI server.
    /// </summary>
    /// <remarks>
    /// Specify a paging factor to read more data per page from PI.
    /// </remarks>
    [ConnectionStringParameter,
     DefaultValue(1),
     Description("Define a paging factor to read more data per page from PI.")]
    public int PageFactor { get; set; } = 1;
    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Initializes a new instance of the <see cref="PIBufferAdapter"/> class.
    /// </summary>
    public PIBufferAdapter() => Default = this;

    #endregion

    #endregion

    #region [ Static ]

    // Static Properties

    /// <summary>
    /// Gets the default instance of <see cref="PIBufferAdapter"/>,
    /// that was initialized by the GSF framework from connection string with keyword Default = true.
    /// </summary>
    public static PIBufferAdapter Default { get; private set; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Sends a PI buffer read.
    /// </summary>
    [AdapterCommand("Read a buffer from PI"), Label("Read Buffer")]
    public Dictionary<string, List<Tuple<long, double>>> ReadBuffer(DateTime start, DateTime end, string[] tags, int samplingInterval) =>
    (from line in ExecuteCommandAction("ReadBuffer", start.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture), end.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            string.Join(";", tags.Distinct()), samplingInterval.ToString()).Split(Environment.NewLine)
        let parts = line.Split(":")
        select parts.Length > 2 ? [string.Join(":", parts.Take(parts.Length - 1)), parts.Last()] : parts)
    .Where(t => t.Length == 2 && !string.IsNullOrWhiteSpace(t[0]))
    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Split(';').Select(d =>
    {
        // Each sample is expected as "value,timestamp"; any entry without exactly one comma,
        // including the empty piece after a trailing ';', is dropped rather than failing the whole
        // tag.
        var parts = d.Trim().Split(',');
        if (parts.Length != 2)
            return null;
        // The second field is the timestamp key and the first the value, so the order inside a
        // sample is the reverse of the resulting tuple. A malformed number here throws and aborts
        // the whole read.
        var timestamp = long.Parse(parts[1]);
        // Parsed with the current culture, so a remote reply using a different decimal separator
        // would be misread or throw.
        var value = double.Parse(parts[0]);
        return new Tuple<long, double>(timestamp, value);
    }).Where(p => p != null).ToList());

    /// <summary>
    /// Runs a named function on the remote proxy adapter and returns its text reply, never null.
    /// </summary>
    private string ExecuteCommandAction(string command, params string[] parameters)
    {
        (StringDataType response, Exception ex) = ProxyAdapterRemoteCalls.Proxy.ExecuteFunction<StringDataType>(Name, command, parameters);

        // Failures are reported through the adapter's exception event, tagged with type and
        // command name, instead of being thrown to the caller.
        if (ex is not null)
            OnProcessException(Gemstone.Diagnostics.MessageLevel.Error, ex, GetType().Name + "." + command);

        // A failed or empty call yields an empty string, which ReadBuffer turns into an empty
        // dictionary.
        return response?.Value ?? string.Empty;
    }

    #endregion
}
