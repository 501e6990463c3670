using System.Collections.Generic;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a base class for proxy output adapters.
/// </summary>
public abstract class ProxyOutputAdapterBase : OutputAdapterBase, IProxyAdapter
{
    /// <summary>
    /// Gets or sets the connection string that defines how to connect to the data source for this adapter.
    /// </summary>
    public override string ConnectionString
    {
        get => base.ConnectionString;
        set
        {
            base.ConnectionString = value;
            // The proxy forces InitializationTimeout to -1 on every assignment, so callers cannot
            // override it through the connection string.
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            // The settings are rejoined so the stored string matches the edited dictionary.
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <inheritdoc />
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc />
    public abstract string RemoteTypeName { get; }

    /// <inheritdoc />
    public override bool OutputIsForArchive => ProxyAdapterRemoteCalls.Call_OutputIsForArchive(this);

    /// <inheritdoc />
    protected override bool UseAsyncConnect => ProxyAdapterRemoteCalls.Call_UseAsyncConnect(this);

    /// <inheritdoc />
    public override string ConnectionInfo => ProxyAdapterRemoteCalls.Call_ConnectionInfo(this);

    /// <inheritdoc />
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <summary>
    /// Initializes this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    public override void Initialize()
    {
        Dictionary<string, string> settings = Settings;

        settings.TryGetValue("InputMeasurementKeys", out string? inputMeasurementKeys);
        settings.TryGetValue("OutputMeasurements", out string? outputMeasurements);

        // InputSourceIDs takes precedence over SourceIDs, and whichever is found is restored later
        // under the InputSourceIDs name.
        if (!settings.TryGetValue("InputSourceIDs", out string? inputSourceIDs))
            settings.TryGetValue("SourceIDs", out inputSourceIDs);

        // Removing these keys keeps base initialization from resolving the measurement lists
        // locally. The original values are restored for the remote adapter afterward.
        settings.Remove("InputMeasurementKeys");
        settings.Remove("OutputMeasurements");
        settings.Remove("InputSourceIDs");
        settings.Remove("SourceIDs");

        // This goes through the overriding setter, so InitializationTimeout is set again.
        ConnectionString = settings.JoinKeyValuePairs();

        base.Initialize();

        // Settings is read again after base initialization because that step may have modified it.
        settings = Settings;

        // Only non-whitespace values are put back; empty ones stay removed.
        if (!string.IsNullOrWhiteSpace(inputMeasurementKeys))
            settings["InputMeasurementKeys"] = inputMeasurementKeys;

        if (!string.IsNullOrWhiteSpace(outputMeasurements))
            settings["OutputMeasurements"] = outputMeasurements;

        if (!string.IsNullOrWhiteSpace(inputSourceIDs))
            settings["InputSourceIDs"] = inputSourceIDs;

        // The rebuilt connection string must be in place before registration, which sends it to
        // the remote process.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration is tagged "output", which is one of the types accepted by
        // RegisterAdapterAsync.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "output");
    }

    /// <summary>
    /// Returns a brief status of this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    /// <param name="maxLength">Maximum number of available characters for display.</param>
    /// <returns>
    /// A short one-line string summary of the current status of this <see cref="ProxyOutputAdapterBase"/>.
    /// </returns>
    public override string GetShortStatus(int maxLength) =>
        ProxyAdapterRemoteCalls.Call_GetShortStatus(this, maxLength);

    /// <summary>
    /// Attempts to connect to this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    protected override void AttemptConnection()
    {
    }

    /// <summary>
    /// Attempts to disconnect from this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    protected override void AttemptDisconnection()
    {
    }

    /// <summary>
    /// Receives a collection of measurements; measurements are not processed locally by this proxy.
    /// </summary>
    /// <param name="measurements">Measurements to process.</param>
    protected override void ProcessMeasurements(IMeasurement[] measurements)
    {
    }

    /// <summary>
    /// Starts this <see cref="ProxyOutputAdapterBase"/> or restarts it if it is already running.
    /// </summary>
    public override void Start() =>
        ProxyAdapterRemoteCalls.Call_Start(this);

    /// <summary>
    /// Stops this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    public override void Stop() =>
        ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <summary>
    /// Sets the initialized state of this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    /// <param name="initialized">true if initialized; otherwise false.</param>
    public override void SetInitializedState(bool initialized) =>
        ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <summary>
    /// Sets constraint parameters to use for temporal session, e.g., for writing an archive file.
    /// </summary>
    /// <param name="startTime">Defines a relevant start time for temporal constraint; use <c>null</c> if none is desired.</param>
    /// <param name="stopTime">Defines a relevant stop time for temporal constraint; use <c>null</c> if none is desired.</param>
    /// <param name="constraintParameters">Defines any user-defined constraint parameters.</param>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) =>
        ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);

    /// <summary>
    /// Executes a metadata refresh for this <see cref="ProxyOutputAdapterBase"/>.
    /// </summary>
    protected override void ExecuteMetadataRefresh() =>
        ProxyAdapterRemoteCalls.Call_RefreshMetadata(this);
}
