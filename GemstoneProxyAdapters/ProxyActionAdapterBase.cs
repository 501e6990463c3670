using System.Collections.Generic;
using Gemstone;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.StringExtensions;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a common action adapter that has its source defined externally.
/// </summary>
public abstract class ProxyActionAdapterBase : ActionAdapterBase, IProxyAdapter
{
    /// <summary>
    /// Gets the proxy supported assembly name needed for the STTP publisher to return the remote type name in <see cref="STTPSubscriberProxy.RegisterAdapter"/>.
    /// </summary>
    public abstract string RemoteAssemblyName { get; }

    /// <summary>
    /// Gets the proxy supported type name needed for the STTP publisher to return the remote type name in <see cref="STTPSubscriberProxy.RegisterAdapter"/>.
    /// </summary>
    public abstract string RemoteTypeName { get; }

    #region [ Members ]

    #region [ Adapter Overrides ]

    /// <summary>
    /// Gets flag that determines if this <see cref="ProxyActionAdapterBase"/> supports temporal <see cref="IFrame"/> processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <summary>
    /// Gets the connection information of this <see cref="ProxyActionAdapterBase"/>.
    /// </summary>
    public override string ConnectionInfo => ProxyAdapterRemoteCalls.Call_ConnectionInfo(this) ?? "";

    /// <summary>
    /// Gets a descriptive status of this <see cref="ProxyActionAdapterBase"/>.
    /// </summary>
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <summary>
    /// ConnectionString setter that must disable the InitializationTimeout on the remote adapter
    /// so it does not start the adapter and process data before the local EventConsumer proxy adapter
    /// is ready to receive them.
    /// </summary>
    public override string ConnectionString
    {
        get
        {
            return base.ConnectionString;
        }
        set
        {
            // Settings is edited only after the base setter has taken the new string. The edited
            // pairs are then written back.
            base.ConnectionString = value;
            // Any caller-supplied InitializationTimeout is always replaced, giving
            // "InitializationTimeout=-1" in the joined string.
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}"; // Disable initialization timeout on remote adapter
            // This assignment goes to the base setter, not this override, so the setter does not
            // recurse.
            base.ConnectionString = Settings.JoinKeyValuePairs(); // Reapply to adapter settings
        }
    }

    /// <summary>
    /// Initializes <see cref="IAdapter"/>.
    /// </summary>
    public override void Initialize()
    {
        // The four integral values are captured before removal so they can be restored after base
        // initialization.
        Dictionary<string, string> settings = Settings;

        // Cannot parse all ActionAdapter settings for inheritors -
        // Derived types may not use the connection string parameter attributes
        // explicitly and thus won't have connection string parameters:
        // - InputMeasurementKeys
        // - OutputMeasurements
        // - InputSourceIDs
        // - OutputSourceIDs
        // We'll check if there are any adapter specific properties to
        // set on remote adapters - note that remote adapter has these
        // same properties, but it will not be configured with them:
        settings.TryGetValue(nameof(InputMeasurementKeys), out string setInputMeasurementKeys);
        settings.TryGetValue(nameof(OutputMeasurements), out string setOutputMeasurements);
        settings.TryGetValue(nameof(InputSourceIDs), out string setInputSourceIDs);
        settings.TryGetValue(nameof(OutputSourceIDs), out string setOutputSourceIDs);

        // With these keys removed, base.Initialize parses none of them for this local surrogate.
        settings.Remove(nameof(InputMeasurementKeys));
        settings.Remove(nameof(OutputMeasurements));
        settings.Remove(nameof(InputSourceIDs));
        settings.Remove(nameof(OutputSourceIDs));

        // Clean up settings a bit by removing local adapter specific integral settings
        ConnectionString = settings.JoinKeyValuePairs();

        // The ConnectionString assignment above passed through the override, so base.Initialize
        // also sees InitializationTimeout=-1.
        base.Initialize();

        // Settings is read again because the ConnectionString assignment rebuilt it.
        settings = Settings;

        // Restore any local adapter specific integral settings
        if (!string.IsNullOrWhiteSpace(setInputMeasurementKeys))
            settings[nameof(InputMeasurementKeys)] = setInputMeasurementKeys;

        // Missing or blank values stay removed. Only non-blank originals are put back.
        if (!string.IsNullOrWhiteSpace(setOutputMeasurements))
            settings[nameof(OutputMeasurements)] = setOutputMeasurements;

        if (!string.IsNullOrWhiteSpace(setInputSourceIDs))
            settings[nameof(InputSourceIDs)] = setInputSourceIDs;

        if (!string.IsNullOrWhiteSpace(setOutputSourceIDs))
            settings[nameof(OutputSourceIDs)] = setOutputSourceIDs;

        // Make sure settings are as given by caller - formed from proxy adapter settings
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration comes last so the remote adapter gets the full caller string, with restored
        // keys and the forced timeout. A failed registration throws InvalidOperationException out
        // of Initialize.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "action");
    }

    /// <summary>
    /// Publishes <see cref="IFrame"/> of time-aligned collection of <see cref="IMeasurement"/> values that arrived within the
    /// concentrator's defined <see cref="INamedSet.LagTime"/>.
    /// </summary>
    /// <param name="frame"><see cref="IFrame"/> of measurements with the same timestamp that arrived within <see cref="INamedSet.LagTime"/> that are ready for processing.</param>
    /// <param name="index">Index of <see cref="IFrame"/> within a second ranging from zero to <c><see cref="Concentrator"/>.FramesPerSecond - 1</c>.</param>
    protected override void PublishFrame(IFrame frame, int index)
    {
        // Frames will be published to any alternate proxy input measurement consumers,
        // but will not be raised for this local proxy as its usage is only as a surrogate
        // for a remote adapter
    }

    /// <summary>
    /// Starts, or restarts if already processing, the associated action adapter.
    /// </summary>
    public override void Start() => ProxyAdapterRemoteCalls.Call_Start(this);

    /// <summary>
    /// Stops the associated action adapter.
    /// </summary>
    public override void Stop() => ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <summary>
    /// Sets the <see cref="Initialized"/> state the associated action adapter.
    /// </summary>
    /// <param name="initialized"><c>true</c> if the associated action adapter has been initialized; otherwise, <c>false</c>.</param>
    public override void SetInitializedState(bool initialized) => ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <summary>
    /// Defines a temporal constraint for the associated action adapter.
    /// </summary>
    /// <param name="startTime">The ticks of the temporal processing window start time.</param>
    /// <param name="stopTime">The ticks of the temporal processing window stop time.</param>
    /// <param name="constraintParameters">Semicolon delimited key-value pairings expected by the adapter.</param>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) => ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);

    /// <summary>
    /// Examines concentration frame queue state.
    /// </summary>
    /// <returns>A string based status of scheduled frame publication.</returns>
    [AdapterCommand("Examines concentration frame queue state.")]
    [Label("Examine Queue State")]
    public string ExamineQueueState() => ProxyAdapterRemoteCalls.Call_ExamineQueueState(this);

    /// <summary>
    /// Reset adapter statistics.
    /// </summary>
    public override void ResetStatistics() => ProxyAdapterRemoteCalls.Call_ResetStatistics(this);

    #endregion

    #endregion
}
