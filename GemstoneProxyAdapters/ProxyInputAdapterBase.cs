using System.Collections.Generic;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a base class for proxy input adapters.
/// </summary>
public abstract class ProxyInputAdapterBase : InputAdapterBase, IProxyAdapter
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
            // Every connection string assigned here is rewritten with InitializationTimeout set to
            // -1, so the local initialization wait has no limit while the remote adapter is set
            // up.
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            // Rejoining the settings after the edit keeps the stored connection string and the
            // Settings dictionary in step.
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <inheritdoc />
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc />
    public abstract string RemoteTypeName { get; }

    /// <inheritdoc />
    public override bool SupportsTemporalProcessing => ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <inheritdoc />
    protected override bool UseAsyncConnect => ProxyAdapterRemoteCalls.Call_UseAsyncConnect(this);

    /// <inheritdoc />
    public override string ConnectionInfo => ProxyAdapterRemoteCalls.Call_ConnectionInfo(this);

    /// <inheritdoc />
    public override bool IsConnected => ProxyAdapterRemoteCalls.Call_IsConnected(this);

    /// <inheritdoc />
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <summary>
    /// Initializes this <see cref="ProxyInputAdapterBase"/>.
    /// </summary>
    public override void Initialize()
    {
        // Input, output and source-ID values are saved here so they can be put back after base
        // initialization.
        Dictionary<string, string> settings = Settings;

        settings.TryGetValue("InputMeasurementKeys", out string? inputMeasurementKeys);
        settings.TryGetValue("OutputMeasurements", out string? outputMeasurements);

        // OutputSourceIDs takes precedence; SourceIDs is used only when it is absent, and it is
        // later sent back under the OutputSourceIDs name.
        if (!settings.TryGetValue("OutputSourceIDs", out string? outputSourceIDs))
            settings.TryGetValue("SourceIDs", out outputSourceIDs);

        // These keys are removed before base initialization so the local base class does not parse
        // the measurement and source lists itself.
        settings.Remove("InputMeasurementKeys");
        settings.Remove("OutputMeasurements");
        settings.Remove("OutputSourceIDs");
        settings.Remove("SourceIDs");

        // Assigning through this property also reapplies InitializationTimeout.
        ConnectionString = settings.JoinKeyValuePairs();

        // Base initialize adds settings for measurement keys for remote filtering if needed - by putting these
        // settings back afterward, we can pass the loaded settings to the remote C# type for full fidelity
        base.Initialize();

        // Settings is read again because base initialization may have added or changed entries.
        settings = Settings;

        // A value that was missing or whitespace stays removed rather than being restored as an
        // empty entry.
        if (!string.IsNullOrWhiteSpace(inputMeasurementKeys))
            settings["InputMeasurementKeys"] = inputMeasurementKeys;

        if (!string.IsNullOrWhiteSpace(outputMeasurements))
            settings["OutputMeasurements"] = outputMeasurements;

        if (!string.IsNullOrWhiteSpace(outputSourceIDs))
            settings["OutputSourceIDs"] = outputSourceIDs;

        // The restored connection string is the one the remote adapter receives when it is
        // registered next.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration comes last, so the remote side gets the fully rebuilt connection string.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "input");
    }

    /// <summary>
    /// Returns a brief status of this <see cref="ProxyInputAdapterBase"/>.
    /// </summary>
    /// <param name="maxLength">Maximum number of available characters for display.</param>
    /// <returns>
    /// A short one-line string summary of the current status of this <see cref="ProxyInputAdapterBase"/>.
    /// </returns>
    public override string GetShortStatus(int maxLength) =>
        ProxyAdapterRemoteCalls.Call_GetShortStatus(this, maxLength);

    /// <summary>
    /// Attempts to connect to this <see cref="ProxyInputAdapterBase"/>.
    /// </summary>
    protected override void AttemptConnection()
    {
    }

    /// <summary>
    /// Attempts to disconnect from this <see cref="ProxyInputAdapterBase"/>.
    /// </summary>
    protected override void AttemptDisconnection()
    {
    }

    /// <summary>
    /// Starts this <see cref="InputAdapterBase"/> or restarts it if it is already running.
    /// </summary>
    public override void Start() =>
        ProxyAdapterRemoteCalls.Call_Start(this);

    /// <summary>
    /// Stops this <see cref="InputAdapterBase"/>.
    /// </summary>
    public override void Stop() =>
        ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <summary>
    /// Sets the initialized state of this <see cref="InputAdapterBase"/>.
    /// </summary>
    /// <param name="initialized">true if initialized; otherwise false.</param>
    public override void SetInitializedState(bool initialized) =>
        ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <summary>
    /// Sets constraint parameters to use for temporal session, e.g., for reading an archive file.
    /// </summary>
    /// <param name="startTime">Defines a relevant start time for temporal constraint; use <c>null</c> if none is desired.</param>
    /// <param name="stopTime">Defines a relevant stop time for temporal constraint; use <c>null</c> if none is desired.</param>
    /// <param name="constraintParameters">Defines any user-defined constraint parameters.</param>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) =>
        ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);
}
