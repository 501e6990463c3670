using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Gemstone.Data;
using Gemstone.Diagnostics;
using Gemstone.Timeseries.Adapters;
using GSFProxyTypes;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a proxy-based STTP data subscriber made up of one or more proxy adapters.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
[AdapterProtocol("Gemstone-RPC-STTP", "Gemstone RPC/STTP", ProtocolType.Measurement, UIVisibility.Input)]
[UIAdapterProtocol("Gemstone-RPC-STTP", nameof(GemstoneProxyAdapters), ".UI.Gemstone-RPC-STTP.js")]
[UIAdapterProtocol("Gemstone-RPC-STTP", nameof(GemstoneProxyAdapters), ".UI.Gemstone-RPC-STTPChunk.js")]
public class STTPSubscriberProxy : STTPSubscriberProxyBase
{
    #region [ Constructors ]

    /// <summary>
    /// Creates a new instance of the <see cref="STTPSubscriberProxy"/> class.
    /// </summary>
    public STTPSubscriberProxy()
    {
        // The handler is set only once, by the first instance created; later instances keep
        // routing messages through that first instance.
        ShowStatusMessage ??= (level, message) => OnStatusMessage(level, message);
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the connection string that defines how to connect to the data source for this adapter.
    /// </summary>
    public override string ConnectionString
    {
        get => base.ConnectionString;
        set
        {
            base.ConnectionString = value;
            // InitializationTimeout is forced to -1 here as well, so the host waits without limit
            // during Initialize, which can block until the proxy host is ready.
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    #endregion

    #region [ Static ]

    // Static Fields
    internal static bool GSFProxyHostInitialized;

    // Static Properties
    internal static STTPSubscriberProxy? Instance => STTPSubscriberProxyBase.Instance as STTPSubscriberProxy;

    /// <summary>
    /// The setter is private, so only the constructor can assign the handler, and it does so only
    /// while the handler is still null.
    /// </summary>
    internal static Action<MessageLevel, string?>? ShowStatusMessage { get; private set; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Initializes this <see cref="STTPSubscriberProxy"/> and waits for GSF proxy host to be initialized.
    /// </summary>
    /// <remarks>
    /// The GSF proxy host (i.e., the C# code that runs this class) executes the initialize before the adapter loader initializes.
    /// We wait for the proxy host to be initialized to ensure that the adapter loader is initialized before we try to use it.
    /// </remarks>
    public override void Initialize()
    {
        // The loop polls every 200 ms and has no timeout; if GSFProxyHostInitialized is never set
        // to true, it never exits.
        for (long i = 0; !GSFProxyHostInitialized;)
        {
            // A warning is logged every 50 polls, about every 10 seconds; for example, when i is
            // 50 the reported wait is 200 × 50 ms = 10 seconds.
            if (++i % 50 == 0)
                OnStatusMessage(MessageLevel.Warning, $"Waiting for GSFProxyHost to be initialized, total wait time so far: {TimeSpan.FromMilliseconds(200 * i, 0).TotalSeconds} seconds");

            Thread.Sleep(200);
        }

        // Base initialization runs only after the host flag is set, so the adapter loader is ready
        // before it is used.
        base.Initialize();
    }

    /// <summary>
    /// Registers a new timeseries data adapter.
    /// </summary>
    /// <param name="iaonType">
    /// Type of adapter being registered - valid values are:
    /// <c>input</c>, <c>filter</c>, <c>action</c>, or <c>output</c>.
    /// </param>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="assemblyName">Assembly name where adapter type exists.</param>
    /// <param name="typeName">Adapter type name.</param>
    /// <param name="connectionString">Connection string needed to initialize adapter.</param>
    /// <returns>Flag that determines success of the adapter registration.</returns>
    public (bool registered, Exception? ex) RegisterAdapter(string iaonType, string adapterName, string assemblyName, string typeName, string connectionString)
    {
        // This synchronous wrapper blocks on the async call and returns any exception instead of
        // throwing it.
        try
        {
            return (RegisterAdapterAsync(iaonType, adapterName, assemblyName, typeName, connectionString).ConfigureAwait(false).GetAwaiter().GetResult(), null);
        }
        catch (Exception ex)
        {
            // Argument validation errors also come back here as (false, ex) instead of being
            // thrown.
            return (false, ex);
        }
    }

    /// <summary>
    /// Registers a new timeseries data adapter.
    /// </summary>
    /// <param name="iaonType">
    /// Type of adapter being registered - valid values are:
    /// <c>input</c>, <c>filter</c>, <c>action</c>, or <c>output</c>.
    /// </param>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="assemblyName">Assembly name where adapter type exists.</param>
    /// <param name="typeName">Adapter type name.</param>
    /// <param name="connectionString">Connection string needed to initialize adapter.</param>
    /// <returns>Flag that determines success of the adapter registration.</returns>
    public async Task<bool> RegisterAdapterAsync(string iaonType, string adapterName, string assemblyName, string typeName, string connectionString)
    {
        // Every argument must be non-blank; a null or whitespace value throws before any remote
        // call is made.
        ArgumentException.ThrowIfNullOrWhiteSpace(iaonType);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(assemblyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(typeName);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // The type is normalized so that, for example, " Input " matches "input" both in the check
        // below and in what is sent to the remote side.
        iaonType = iaonType.Trim().ToLowerInvariant();

        switch (iaonType)
        {
            case "input":
            case "filter":
            case "action":
            case "output":
                break;
            default:
                // This throws for any other type; the synchronous wrapper returns the exception as
                // its second result.
                throw new ArgumentException($"must be one of: input, filter, action or output", nameof(iaonType));
        }

        // The parameter order is positional, so the receiving side depends on this exact order.
        TSFActionDataType actionData = new()
        {
            Action = "RegisterAdapter",
            Parameters = [iaonType, adapterName, assemblyName, typeName, connectionString]
        };

        // The remote reply is read as a boolean, and its value is the registration result.
        return (await ExecuteRPCFunctionAsync<TSFActionDataType, BooleanDataType>(actionData)).Value;
    }

    /// <summary>
    /// Gets the value of the specified property.
    /// </summary>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="propertyName">Targeted property name to get.</param>
    /// <returns>Response from call.</returns>
    public (TResult? result, Exception? ex) GetProperty<TResult>(string adapterName, string propertyName) where TResult : ISerializableDataType, new()
    {
        try
        {
            // This blocks until the remote reply arrives; any failure, including bad arguments,
            // comes back as (default, ex).
            return (GetPropertyAsync<TResult>(adapterName, propertyName).ConfigureAwait(false).GetAwaiter().GetResult(), null);
        }
        catch (Exception ex)
        {
            return (default, ex);
        }
    }

    /// <summary>
    /// Asynchronously gets the value of the specified property.
    /// </summary>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="propertyName">Targeted property name to get.</param>
    /// <returns>Response from call.</returns>
    public Task<TResult> GetPropertyAsync<TResult>(string adapterName, string propertyName) where TResult : ISerializableDataType, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

        // The expected result type's full name is sent as the third parameter so the remote side
        // knows what type to return.
        TSFActionDataType actionData = new()
        {
            Action = "GetProperty",
            Parameters = [adapterName, propertyName, typeof(TResult).FullName!]
        };

        return ExecuteRPCFunctionAsync<TSFActionDataType, TResult>(actionData);
    }

    /// <summary>
    /// Executes the specified function.
    /// </summary>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="functionName">Targeted function name to execute.</param>
    /// <param name="parameters">Function parameters.</param>
    /// <returns>Response from call.</returns>
    public (TResult? result, Exception? ex) ExecuteFunction<TResult>(string adapterName, string functionName, params string[] parameters) where TResult : ISerializableDataType, new()
    {
        try
        {
            return (ExecuteFunctionAsync<TResult>(adapterName, functionName, parameters).ConfigureAwait(false).GetAwaiter().GetResult(), null);
        }
        catch (Exception ex)
        {
            return (default, ex);
        }
    }

    /// <summary>
    /// Asynchronously executes the specified function.
    /// </summary>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="functionName">Targeted function name to execute.</param>
    /// <param name="parameters">Function parameters.</param>
    /// <returns>Response from call.</returns>
    public Task<TResult> ExecuteFunctionAsync<TResult>(string adapterName, string functionName, params string[] parameters) where TResult : ISerializableDataType, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);

        TSFActionDataType actionData = new()
        {
            Action = "ExecuteFunction",
        };

        // The fixed header is adapter name, function name and result type name, and the caller's
        // parameters follow it. An empty params array sends only these three values.
        List<string> parameterList = new List<string> { adapterName, functionName, typeof(TResult).FullName! };
        parameterList.AddRange(parameters);
        actionData.Parameters = parameterList.ToArray();

        return ExecuteRPCFunctionAsync<TSFActionDataType, TResult>(actionData);
    }

    /// <summary>
    /// Executes the specified action.
    /// </summary>
    /// <param name="adapterName">The adapter name.</param>
    /// <param name="functionName">Targeted action name to execute.</param>
    /// <param name="parameters">Action parameters.</param>
    public void ExecuteAction(string adapterName, string functionName, params string[] parameters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);

        // Actions send no result type name, so the caller's parameters start at the third
        // position, unlike ExecuteFunctionAsync.
        TSFActionDataType actionData = new()
        {
            Action = "ExecuteAction",
            Parameters = [adapterName, functionName, .. parameters]
        };

        // No reply is awaited or returned, so a failure on the remote side is not reported back to
        // the caller.
        ExecuteRPCAction(actionData);
    }

    #endregion
}
