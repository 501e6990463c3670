using System.Collections.Generic;
using Gemstone;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a common filter adapter that has its source defined externally.
/// </summary>
public abstract class ProxyFilterAdapterBase : FilterAdapterBase, IProxyAdapter
{
    /// <summary>
    /// Gets the proxy supported assembly name needed for the STTP publisher to return the remote type name in <see cref="STTPSubscriberProxy.RegisterAdapter"/>.
    /// </summary>
    public abstract string RemoteAssemblyName { get; }

    /// <summary>
    /// Gets the proxy supported type name needed for the STTP publisher to return the remote type name in <see cref="STTPSubscriberProxy.RegisterAdapter"/>.
    /// </summary>
    public abstract string RemoteTypeName { get; }

    #region [ Overrides ]

    /// <summary>
    /// Gets flag that determines if this <see cref="ProxyFilterAdapterBase"/> supports temporal <see cref="IFrame"/> processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <summary>
    /// Gets a descriptive status of this <see cref="ProxyFilterAdapterBase"/>.
    /// </summary>
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <summary>
    /// ConnectionString setter that must disable the InitializationTimeout on the remote adapter
    /// so it does not start the adapter and process data before the local EventConsumer proxy adapter
    /// is ready to receive them.
    /// </summary>
    public override string ConnectionString
    {
        // Same forced-timeout setter as the action proxy.
        get
        {
            return base.ConnectionString;
        }
        set
        {
            // Settings is edited only after the base setter has taken the new string.
            base.ConnectionString = value;
            // Any caller-supplied InitializationTimeout is always replaced, giving
            // "InitializationTimeout=-1".
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}"; // Disable initialization timeout on remote adapter
            // This assignment goes to the base setter, not this override, so there is no
            // recursion.
            base.ConnectionString = Settings.JoinKeyValuePairs(); // Reapply to adapter settings
        }
    }

    /// <summary>
    /// Initializes <see cref="IAdapter"/>.
    /// </summary>
    public override void Initialize()
    {
        // Both integral values are captured before removal so they can be restored after base
        // initialization.
        Dictionary<string, string> settings = Settings;

        // Cannot parse all FilterAdapter settings for inheritors -
        // Derived types may not use the connection string parameter attributes
        // explicitly and thus won't have connection string parameters:
        // - InputMeasurementKeys
        // - OutputMeasurements
        // We'll check if there are any adapter specific properties to
        // set on remote adapters - note that remote adapter has these
        // same properties, but it will not be configured with them:
        settings.TryGetValue(nameof(InputMeasurementKeys), out string setInputMeasurementKeys);
        settings.TryGetValue(nameof(OutputMeasurements), out string setOutputMeasurements);

        // With these keys removed, base.Initialize parses neither of them for this local
        // surrogate.
        settings.Remove(nameof(InputMeasurementKeys));
        settings.Remove(nameof(OutputMeasurements));

        // Clean up settings a bit by removing local adapter specific integral settings
        ConnectionString = settings.JoinKeyValuePairs();

        // base.Initialize sees the stripped string, which still carries InitializationTimeout=-1
        // from the override setter.
        base.Initialize();

        // Settings is read again because the ConnectionString assignment rebuilt it.
        settings = Settings;

        // Restore any local adapter specific integral settings
        if (!string.IsNullOrWhiteSpace(setInputMeasurementKeys))
            settings[nameof(InputMeasurementKeys)] = setInputMeasurementKeys;

        // Missing or blank values stay removed. Only non-blank originals are put back.
        if (!string.IsNullOrWhiteSpace(setOutputMeasurements))
            settings[nameof(OutputMeasurements)] = setOutputMeasurements;

        // Make sure settings are as given by caller - formed from proxy adapter settings
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration comes last so the remote filter gets the full caller string. A failed
        // registration throws InvalidOperationException out of Initialize.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "filter");
    }

    /// <summary>
    /// Filter's primary functional implementation point for inheritors that operates on collection of measurements.
    /// </summary>
    /// <param name="measurements">Enumerable of measurements.</param>
    protected override void ProcessMeasurements(IEnumerable<IMeasurement> measurements)
    {
        // Measurements will be published to any alternate proxy input measurement consumers,
        // but will not be raised for this local proxy as its usage is only as a surrogate
        // for a remote adapter
    }

    /// <summary>
    /// Starts, or restarts if already processing, the associated filter adapter.
    /// </summary>
    public override void Start() => ProxyAdapterRemoteCalls.Call_Start(this);

    /// <summary>
    /// Stops the associated filter adapter.
    /// </summary>
    public override void Stop() => ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <summary>
    /// Sets the <see cref="Initialized"/> state the associated filter adapter.
    /// </summary>
    /// <param name="initialized"><c>true</c> if the associated filter adapter has been initialized; otherwise, <c>false</c>.</param>
    public override void SetInitializedState(bool initialized) => ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <summary>
    /// Defines a temporal constraint for the associated filter adapter.
    /// </summary>
    /// <param name="startTime">The ticks of the temporal processing window start time.</param>
    /// <param name="stopTime">The ticks of the temporal processing window stop time.</param>
    /// <param name="constraintParameters">Semicolon delimited key-value pairings expected by the adapter.</param>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) => ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);

    #endregion
}
