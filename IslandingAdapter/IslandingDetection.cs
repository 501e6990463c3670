using Gemstone;
using Gemstone.Collections;
using Gemstone.Collections.CollectionExtensions;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Numeric.EE;
using Gemstone.Threading;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using System.ComponentModel;
using System.Data;
using System.Text;

namespace IslandingAdapter;

/// <summary>
/// Represents the Islanding Detector
/// </summary>
[Description("Islanding Detector: Determines if islanding is occurring.")]
public class IslandingDetection : CalculatedMeasurementBase
{

    #region [ Members ]

    private const double DefaultDeltaFrequencyThreshold = 0.02; //default in Hz
    private const double DefaultDeltaAngleThreshold = 30.0; //default in degrees
    private const double DefaultThresholdTime = 3.0;  //default in seconds
    private const double DefaultAngleLookback = 3.0; //default in seconds
    private const int DefaultMaxIslands = 3;
    private Dictionary<string, Guid> m_currentIslands;
    private bool m_disposed;
    private List<IslandingPMU> m_islandingChecks = [];
    private RollingWindow<double> m_referenceFrequency = new(1);
    private double m_lastReferenceFrequency = double.NaN;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the Frequency and Frequency Delta that is acceptable before declaring an Island.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The frequency difference threshold (in mHz).")]
    [DefaultValue(DefaultDeltaFrequencyThreshold)]
    public double DeltaFrequencyThreshold { get; set; }

    /// <summary>
    /// Gets or sets the allowable angle separation between frequency sources.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The angle difference threshold.")]
    [DefaultValue(DefaultDeltaAngleThreshold)]
    public double DeltaAngleThreshold { get; set; }

    /// <summary>
    /// Gets or sets the time that the frequency and frequency delta must exceed acceptable values to declare an Island.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Allowable Time for exceeding the frequency threshold (sec).")]
    [DefaultValue(DefaultThresholdTime)]
    public double DeltaFrequencyThresholdTime { get; set; }

    /// <summary>
    /// Gets or sets the time that the angle separation must exceed acceptable values to declare an Island.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Allowable Time for exceeding the angle difference threshold (sec).")]
    [DefaultValue(DefaultThresholdTime)]
    public double DeltaAngleThresholdTime { get; set; }

    /// <summary>
    /// Gets or sets the time span used for calculating the angle difference change.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Time for calculating angle difference change (sec).")]
    [DefaultValue(DefaultAngleLookback)]
    public double AngleDifferenceTimeSpan { get; set; }

    /// <summary>
    /// Gets or sets the maximum of islands that should be identified.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Maxmum Number of Islands to be identified.")]
    [DefaultValue(DefaultMaxIslands)]
    public int MaxIslands { get; set; }

    /// <summary>
    /// Gets or sets the input mesaurements used in identifying islands.
    /// </summary>
    [Description("Defines the Voltage Phasors to be used. If multiple Voltage phasors from the same device are specified the first one within the tehresholds is used.")]
    [DefaultValue("")]
    [ConnectionStringParameter]
    public string Voltages { get; set; } = "";

    /// <summary>
    /// Gets or sets the input mesaurements used in identifying islands.
    /// </summary>
    [Description("Defines the Frequencies to be used. If not supplied the system will use the first frequency attached to the same PMU as the voltage phasor.")]
    [DefaultValue("")]
    [ConnectionStringParameter]
    public string Frequencies { get; set; } = "";

    /// <summary>
    /// Gets or sets the allowable minimum filter threshold for the frequency for the PMU to be included.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The mimimum frequency required for a device to be included (in Hz).")]
    [DefaultValue(1.0D)]
    public double MinimumFrequency { get; set; }

    /// <summary>
    /// Gets or sets the allowable maximum filter threshold for the frequency for the PMU to be included.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The maximum frequency required for a device to be included (in Hz).")]
    [DefaultValue(100.0D)]
    public double MaximumFrequency { get; set; }

    /// <summary>
    /// Gets or sets the allowable minimum filter threshold for the Voltage for the PMU to be included.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The mimimum Voltage required for a device to be included (in Volts).")]
    [DefaultValue(100.0D)]
    public double MinimumVoltage { get; set; }

    /// <summary>
    /// Gets or sets the allowable maximum filter threshold for the Voltage for the PMU to be included.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The maximum Voltage required for a device to be included (in Volts).")]
    [DefaultValue(1000000.0D)]
    public double MaximumVoltage { get; set; }

    /// <summary>
    /// Gets or sets a flag indicating whether one event should be produced for a whole island.
    /// </summary>
    [Description("Indicates if one event should be produced for a whole island. If false, an event will be produced for each PMU not on the main island.")]
    [DefaultValue(false)]
    [ConnectionStringParameter]
    public bool AggregateEvents { get; set; }


    /// <summary>
    /// Gets or sets the input mesaurements used in identifying islands.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override MeasurementKey[]? InputMeasurementKeys { get; set; }

    /// <summary>
    /// Gets a detailed status of the <see cref="IslandingDetection"/> instance.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            status.AppendFormat("   Frequency Difference Threshold: {0:N3} Hz", DeltaFrequencyThreshold);
            status.AppendLine();
            status.AppendFormat("   Angle Difference Threshold: {0:N3}°", DeltaAngleThreshold);
            status.AppendLine();
            status.AppendFormat("   Frequency Difference Time Threshold: {0:N3} seconds", DeltaFrequencyThresholdTime);
            status.AppendLine();
            status.AppendFormat("   Angle Difference Time Threshold: {0:N3} seconds", DeltaAngleThresholdTime);
            status.AppendLine();
            status.AppendFormat("   Last Reference Frequency: {0:N3} Hz", m_lastReferenceFrequency);
            status.AppendLine();

            if (m_islandingChecks is not null)
            {
                status.AppendLine("Devices:");
                status.AppendLine($"       Devices: {m_islandingChecks.Count:N0} defined Pairs");
                status.AppendLine();

                // Only the first 10 devices are listed to keep the status text bounded. The
                // ellipsis marks any that are left out.
                for (int i = 0; i < Math.Min(m_islandingChecks.Count, 10); i++)
                    status.Append(DisplaySet(m_islandingChecks[i].Measurements));

                if (m_islandingChecks.Count > 10)
                    status.AppendLine("...".PadLeft(26));
            }
            status.AppendLine();
            status.Append(base.Status);

            return status.ToString();
        }
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Releases the unmanaged resources used by this instance before it is reclaimed by garbage collection.
    /// </summary>
    /// <param name="disposing">Flag indicating if call is being made from the <see cref="Gemstone.Disposable.DisposableBase.Dispose()"/> method.</param>   
    protected override void Dispose(bool disposing)
    {
        // Repeated Dispose calls return at once after the first.
        if (m_disposed)
            return;

        try
        {
        }
        finally
        {
            m_disposed = true;          // Prevent duplicate dispose.
            base.Dispose(disposing);    // Call base class Dispose().
        }
    }

    /// <summary>
    /// Initializes the <see cref="IslandingDetection"/>.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">
    /// Thrown when no input measurements were specified, the supplied input measurements do not form complete sets,
    /// no valid sets of voltages and frequencies were found or not exactly one output measurement is specified.
    /// </exception>
    public override void Initialize()
    {
        base.Initialize();
        // Open islands are cleared on every Initialize, so alarms opened before a
        // re-initialization are never closed by this instance.
        m_currentIslands = [];

        Dictionary<string, string> settings = Settings;

        Voltages = settings.TryGetValue(nameof(Voltages), out string? setting) ? setting : string.Empty;
        Frequencies = settings.TryGetValue(nameof(Frequencies), out setting) ? setting : string.Empty;

        IEnumerable<VFSet> sets;

        if (!string.IsNullOrEmpty(Voltages))
        {
            sets = ParsePMUs(Voltages, Frequencies);
        }
        else
        {
            OnStatusMessage(MessageLevel.Warning, "No voltage phasors were specified - attempting to use InputMeasurementKeys instead.");

            if (InputMeasurementKeys is null || InputMeasurementKeyTypes is null)
                throw new InvalidOperationException("No input measurements were specified.");

            // Capture all input measurements that support islanding detection as specified in InputMeasurementKeys (not as a
            // connection string parameter) - in this case signals types: VPHM - Voltage Phasor Magnitude, VPHA - Voltage Phasor
            // Angle and FREQ - System Frequency. It is acceptable to specify multiple input sets, however each set must be in
            // consecutive order, e.g. VA1;VM1;FREQ; VA2;VM2;FREQ, etc. Input measurements that are not associated with
            // some form of islanding detection will be ignored - so it is safe to specify additional input measurement keys:
            MeasurementKey[] voltageAngles = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.VPHA).ToArray();
            MeasurementKey[] voltageMagnitudes = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.VPHM).ToArray();
            MeasurementKey[] frequencies = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.FREQ).ToArray();

            // Angles, magnitudes and frequencies are each filtered by signal type and paired by
            // position within their own type. The counts must therefore match exactly.
            if (voltageAngles.Length != voltageMagnitudes.Length)
                throw new InvalidOperationException("A different number of voltage magnitude and angle input measurement keys were supplied - the angles and magnitudes must be supplied in pairs, i.e., one voltage magnitude input measurement must be supplied for each voltage angle input measurement in a consecutive sequence (e.g., VA1;VM1; VA2;VM2)");

            if (voltageAngles.Length != frequencies.Length)
                throw new InvalidOperationException("A different number of voltage magnitude and frequency measurement keys were supplied - the coltage angles, magnitudes and frequencies must be supplied in pairs, i.e., one voltage magnitude input measurement must be supplied for each frequecy input measurement in a consecutive sequence (e.g., VM1;VA1; FREQ)");


            // Create a single input measurement type seperated out for each PMU
            sets = voltageAngles.Select((angV, i) => new VFSet()
            {
                VoltageAngle = voltageAngles[i..(i + 1)],      // Ensure that we return a single item array
                VoltageMagnitude = voltageMagnitudes[i..(i + 1)],      // Ensure that we return a single item array
                Frequencies = frequencies[i..(i + 1)],      // Ensure that we return a single item array
                DeviceLabel = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'").FirstOrDefault()?.Field<string>("Device") ?? string.Empty,
                Latitude = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'").FirstOrDefault()?.Field<double?>("Latitude") ?? double.NaN,
                Longitude = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'").FirstOrDefault()?.Field<double?>("Longitude") ?? double.NaN,
            }).ToArray();
            // Update the input measurement keys to lookup only the required keys
            InputMeasurementKeys = sets.SelectMany(s => s.VoltageMagnitude.Concat(s.VoltageAngle).Concat(s.Frequencies)).ToArray();

            //Now reduce the sets to a set of VFSet-Pairs per PMU as there will not necessarily be one set for each PMU now there might be multiple voltages from the same device.
            sets = sets.GroupBy(s => s.DeviceLabel).Select(g => new VFSet()
            {
                VoltageAngle = g.SelectMany(v => v.VoltageAngle).ToArray(),
                VoltageMagnitude = g.SelectMany(v => v.VoltageMagnitude).ToArray(),
                Frequencies = g.SelectMany(v => v.Frequencies).ToArray(),
                DeviceLabel = g.Key,
                Latitude = g.Select(v => v.Latitude).Where(v => !double.IsNaN(v)).FirstOrDefault(),
                Longitude = g.Select(v => v.Longitude).Where(v => !double.IsNaN(v)).FirstOrDefault()
            }).ToArray();
        }

        // At least one device set is required; otherwise there is nothing to compare against a
        // reference.
        if (!sets.Any())
            throw new InvalidOperationException("No valid sets of voltages and frequencies were specified.");

        // Next we create an IslandingPMU for each device that has some voltage and frequency measurements available
        m_islandingChecks = sets.Select(set => new IslandingPMU(FramesPerSecond, AngleDifferenceTimeSpan, DeltaFrequencyThresholdTime, DeltaAngleThresholdTime)
        {
            Measurements = set,
            DeltaFrequencyThreshold = DeltaFrequencyThreshold,
            DeltaPhaseThreshold = DeltaAngleThreshold,
            MinFrequency = MinimumFrequency,
            MaxFrequency = MaximumFrequency,
            MinVoltage = MinimumVoltage,
            MaxVoltage = MaximumVoltage
        }).ToList();

        // we will build a rolling window to capture the frequency time box
        m_referenceFrequency = new RollingWindow<double>((int)Math.Ceiling(FramesPerSecond * DeltaFrequencyThresholdTime) + 10);

        // Exactly one output measurement is required to publish the islanding alarms:
        if (OutputMeasurements is not { Length: 1 })
            throw new InvalidOperationException("Exaclty one Output Measurement must be specified.");
    }

    protected IEnumerable<VFSet> ParsePMUs(string voltage, string frequency)
    {
        // Builds one VFSet per device from the configured voltage phasors, attaches frequencies to
        // each, and narrows InputMeasurementKeys to the keys the sets use.
        Func<DataRow, PhasorValues> loadPhasor = TableOperations<PhasorValues>.LoadRecordFunction();
        MeasurementKey[] voltages = ParseInputMeasurementKeys(DataSource, false, voltage, "PhasorValues", ["PointTag", "MagnitudePointTag", "AnglePointTag"]);

        // The adapter will fril out if the datasource has not been added to the configuration file - and the full Configuration Entity created
        if (DataSource?.Tables["PhasorValues"] is null)
            throw new InvalidOperationException("PhasorValues table is not available in the data source. Ensure that ConfigurationEntity is properly configured.");

        DataTable phasorValuesTable = DataSource.Tables["PhasorValues"]!;

        // Create a full set of voltage / frequency mappings is yet another matter. If the frequencies property has a value we will first lookup the Frequencies, otherwise we will default to using any associated parameters
        // with any of the voltage phasor objects.

        Dictionary<MeasurementKey, MeasurementKey> freqMapping = [];
        IEnumerable<VFSet> sets;
        if (!string.IsNullOrEmpty(frequency))
        {

            MeasurementKey[] frequencies = ParseInputMeasurementKeys(DataSource, false, frequency, "ActiveMeasurements", null);
            if (frequencies.Length > voltages.Length)
            {
                OnStatusMessage(MessageLevel.Warning, $"There are more frequencies supplied than necessary. The Adapter will ignore the last {frequencies.Length - voltages.Length} frequencies.");
            }

            if (frequencies.Length < voltages.Length)
            {
                OnStatusMessage(MessageLevel.Warning, $"There are fewer frequencies supplied than voltage/current pairs. The Adapter will repeat {voltages.Length - frequencies.Length} frequencies.");
            }
            int j = 0;
            foreach (MeasurementKey voltageKey in voltages)
            {
                // Frequencies are paired with voltages by position and wrap around when there are
                // fewer of them. For example, with voltages V1, V2, V3 and frequencies F1, F2, the
                // mapping is V1→F1, V2→F2, V3→F1. Extra frequencies beyond the voltage count are
                // never reached.
                freqMapping.AddOrUpdate(voltageKey, frequencies[j % frequencies.Length]);
                j++;
            }
        }

        //Now build a group representing the device and all its associated metadata, and phasors and frequencies.

        sets = voltages
            .SelectMany(meas => phasorValuesTable.Select($"AngleSignalID = '{meas.SignalID}' OR MagnitudeSignalID = '{meas.SignalID}'").Select(loadPhasor))
            .DistinctBy(phasor => phasor.SignalID)
            .ToArray()
            .GroupBy(v => v.Device)
            .Select(grouping =>
            {
                // Phasors are grouped by device, so one VFSet can hold several voltage phasors and
                // the frequencies of all of them.
                string key = grouping.Key;
                PhasorValues[] values = grouping.ToArray();
                VFSet set = new()
                {
                    VoltageAngle = values.Select(v => MeasurementKey.LookUpBySignalID(v.AngleSignalID ?? Guid.Empty)).ToArray(),
                    VoltageMagnitude = values.Select(v => MeasurementKey.LookUpBySignalID(v.MagnitudeSignalID ?? Guid.Empty)).ToArray(),
                    DeviceLabel = key,
                    Latitude = grouping.Select(v => v.Latitude ?? double.NaN).Where(v => !double.IsNaN(v)).FirstOrDefault(),
                    Longitude = grouping.Select(v => v.Longitude ?? double.NaN).Where(v => !double.IsNaN(v)).FirstOrDefault()
                };

                if (string.IsNullOrEmpty(frequency))
                {
                    // If no frequencies have been mapped then we will default to simply using any frequency connected to the device.
                    set.Frequencies = ParseInputMeasurementKeys(DataSource, false, "FILTER ActiveMeasurements WHERE Device = '" + key?.Replace("'", "''") + "' AND SignalTYPE LIKE 'FREQ'", "ActiveMeasurements", null);
                }
                else
                {
                    // otherwise we will use the frequency mapping dictionary to lookup frequencies for each phasor measutement.
                    set.Frequencies = set.VoltageAngle.Where(p => freqMapping.ContainsKey(p)).Select(p => freqMapping[p])
                        .Concat(set.VoltageMagnitude.Where(p => freqMapping.ContainsKey(p)).Select(p => freqMapping[p]))
                        .Distinct()
                        .ToArray();
                }

                return set;
            })
            .ToArray();

        // Update the input measurement keys to lookup only the required keys
        InputMeasurementKeys = sets.SelectMany(s => s.VoltageMagnitude.Concat(s.VoltageAngle).Concat(s.Frequencies)).ToArray();

        return sets;
    }

    /// <summary>
    /// This publish frame implementation will track each input frame to identify system islanding events. An IslandingEvent Alarm Object will be published if an islanding event is detected. The detection is normally done using the frequency of frame or by using phase angel information if several timed ordered voltage phasors are provided. 
    /// </summary>
    /// <param name="frame">input data frame</param>
    /// <param name="index">the current index of the frame in the sequence of frames being processed.</param>
    protected override void PublishFrame(IFrame frame, int index)
    {
        List<double> values = [];

        #region [ Collect the Frequencies available in the frame ]

        foreach (IslandingPMU check in m_islandingChecks)
        {
            check.AddMeasurements(frame.Measurements, frame.Timestamp);

            double freq = double.NaN;
            // Only the first frequency of a device that is not NaN and lies within
            // MinimumFrequency..MaximumFrequency is used. Later ones are skipped, and a device
            // with none contributes nothing to the median.
            for (int i = 0; i < check.Measurements.Frequencies.Length; i++)
            {
                MeasurementKey frequency = check.Measurements.Frequencies[i];

                if (frame.Measurements.ContainsKey(frequency))
                {
                    freq = frame.Measurements[frequency].AdjustedValue;

                    if (!double.IsNaN(freq) && !(freq < MinimumFrequency) && !(freq > MaximumFrequency))
                    {
                        values.Add(freq);
                        break;
                    }
                }
            }
        }

        if (!values.Any())
        {
            OnStatusMessage(MessageLevel.Warning, "No valid frequency measurements were found in the current frame.");
            // When no device has a usable frequency, a fixed 60 is pushed and the frame is
            // skipped. This keeps the reference window advancing one sample per frame.
            m_referenceFrequency.Add(60);
            return;
        }

        #endregion

        #region [ Identify the Reference Frequency ]

        // Identify the reference frequency - I.e., the median frequency measurement available in the whole system
        // this assumes that the system is not totally falling apart - loss of load and or generation or somehow not totally broken right now:

        bool foundFrequencyIsland = false;
        bool foundAngleIsland = false;

        // The median of all valid device frequencies in this frame is the system reference. A few
        // outlying islands cannot shift it, as long as most devices are still on the main system.
        double referenceFrequency = values.Median().First();
        m_referenceFrequency.Add(referenceFrequency);
        m_lastReferenceFrequency = referenceFrequency;

        // Get the set of reference frequencies that we will use for comparing frequency deltas, and frequency offsets at this point in time.
        double[] referenceFrequencies = m_referenceFrequency.ToArray();

        #endregion

        #region [ Proceed to identify islands present in the current frame ]

        // Loop through up to the maximum number of islands to be identified
        for (int identify = 0; identify < MaxIslands; identify++)
        {
            // On the first pass we use the provided reference frequency to establish if sub-islands exists in the provided data
            // If the loop repeats we use the median frequency of the 'main' island to identify additional islands present. Recursively...
            if (identify > 0)
                referenceFrequencies = GetMedian(m_islandingChecks.Where(item => item.Island == identify).Select(v => v.Frequency)).ToArray()!;

            // Now pass through all the possible PMU/Voltage combinations and see if any of them maintain the provided reference frequency within the threshold picked up
            foreach (IslandingPMU islandingPMU in m_islandingChecks)
            {
                bool freqCompliance = false;
                bool angleCompliance = false;
                double[]? angleDifferences = null;

                // If this is the first time we are identifying islands, we have to start fresh and clear all the results enumerated during the last frame process cycle
                if (identify is 0)
                {
                    // Pass 0 resets every device to island 0. It also allocates the
                    // angle-difference buffer filled with NaN, so no slot carries a value from the
                    // previous frame. On later passes the buffer stays null.
                    islandingPMU.Island = 0;
                    angleDifferences = new double[m_islandingChecks.Count];

                    for (int m = 0; m < m_islandingChecks.Count; m++)
                        angleDifferences[m] = double.NaN;
                }

                // Because each vf pair may be in its own sub-island we have to check that the sub-island equals the island we are currently trying to populate.
                if (identify <= islandingPMU.Island)
                {
                    // Most basically analysis is simply based on what islands (or sub-islands) exists - but there is the first condition where during an outage one of the vf-pairs goes missing.
                    // Since there are no other missing vf-pairs this basic check might be too simple. Hense there must be at least one vf-pair in an island with the provided reference frequency.

                    IEnumerable<IslandingPMU> pmus = m_islandingChecks.Where(item => item.Island >= identify);
                    islandingPMU.IsValidResult = islandingPMU.ComputeIsland(referenceFrequencies, pmus, angleDifferences, out double deltaFrequency, out freqCompliance, out angleCompliance);
                    if (islandingPMU.IsValidResult)
                    {
                        // The island number is promoted only when both the frequency and the angle
                        // checks pass. Promotion means the device remains with the reference group
                        // and moves on to the next pass.
                        islandingPMU.Island += (freqCompliance && angleCompliance) ? 1 : 0;
                        foundFrequencyIsland |= freqCompliance;
                        foundAngleIsland |= angleCompliance;
                    }

                    // Finally, as a potential diagnostics aid we capture the last processed values to the IslandingPMU object and nothing else.
                    if (identify == 0)
                    {
                        islandingPMU.LastDeltaFrequency = deltaFrequency;
                        islandingPMU.LastAngleDifferences = angleDifferences;
                        islandingPMU.IsFrequencyIslanding = freqCompliance;
                        islandingPMU.IsAngleIslanding = angleCompliance;
                    }

                }
            }
        }

        #endregion

        #region [ Now determine whether any islanding events happened ]

        // Exactly one output measurement is required to publish the islanding alarms:
        if (OutputMeasurements is not { Length: 1 })
            throw new InvalidOperationException("Exaclty one Output Measurement must be specified.");

        // Identify and alarm on all systems present in the result which do not include the largest 'main' system. Also see whether the identification has previously been identified.
        List<IEnumerable<IslandingPMU>> islands = m_islandingChecks.GroupBy(pmu => pmu.Island).OrderByDescending(d => d.Count()).Skip(1).ToList<IEnumerable<IslandingPMU>>();

        // If we are to produce one aggregated event for the whole island, then we let the IslandingAlarm Object determine how to handle the individula events.
        if (!AggregateEvents)
        {
            // Otherwise, we will produce, what does in essence seem like, a single event for each PMU event.
            islands = islands.SelectMany(island => island.Select(pmu => (IEnumerable<IslandingPMU>)[pmu])).ToList();
        }

        List<IMeasurement> measurements = [];
        HashSet<string> islandKeys = [];
        Ticks ticks = frame.Timestamp;

        foreach (IEnumerable<IslandingPMU> island in islands)
        {

            // Names are sorted before joining, so the same set of members always yields the same
            // key regardless of enumeration order.
            string islandKey = string.Join(",", island.Select(pmu => pmu.Name).OrderBy(name => name));
            islandKeys.Add(islandKey);

            // We will only alarm on a change in an island.
            if (!m_currentIslands.ContainsKey(islandKey))
            {
                measurements.Add(GenerateIslandAlarm(island, islandKey, ticks));
                // Each alarm in a frame is offset by one tick, so measurements emitted together
                // have distinct timestamps.
                ticks += 1;
            }
        }

        // To complete the circle of islanding detection, we need to close any of the identified islanding events.
        ticks = frame.Timestamp;
        foreach (KeyValuePair<string, Guid> pair in m_currentIslands)
        {
            // An open island whose key did not appear in this frame has rejoined or changed
            // membership, so its alarm is closed under the original alarm ID.
            if(!islandKeys.Contains(pair.Key))
            {
                measurements.Add(CloseIslandAlarm(pair.Value, ticks));
                ticks += 1;
                m_currentIslands.Remove(pair.Key);
            }
        }

        OnNewMeasurements(measurements);

        #endregion
    }

    /// <summary>
    /// Returns the element-wise median across several equally indexed value sequences.
    /// </summary>
    private IEnumerable<double> GetMedian(IEnumerable<IEnumerable<double>> values)
    {
        // Each sequence is stepped in lockstep, yielding one median per position and stopping at
        // the shortest sequence. For example, {60.0, 60.1} and {60.2, 59.9, 60.0} yield the
        // medians of (60.0, 60.2) and (60.1, 59.9), then stop. DefaultIfEmpty supplies a single
        // empty sequence when there are no devices, so nothing is yielded.
        List<IEnumerator<double>> enumerators = [.. values.DefaultIfEmpty(Array.Empty<double>()).Select(item => item.GetEnumerator())];

        while (enumerators.All(item => item.MoveNext()))
            yield return enumerators.Select(item => item.Current).Median().First();
    }

    private string DisplaySet(VFSet set)
    {
        StringBuilder result = new();
        result.AppendLine($"   Device Acronym: {set.DeviceLabel}");
        result.AppendLine($"   Voltage Magnitudes: {string.Join(", ", set.VoltageMagnitude.Select(key => key.SignalID))}");
        result.AppendLine($"   Voltage Angles: {string.Join(", ", set.VoltageAngle.Select(key => key.SignalID))}");
        result.AppendLine($"   Frequencies: {string.Join(", ", set.Frequencies.Select(key => key.SignalID))}");
        result.AppendLine($"   Current Island: {m_islandingChecks.First(check => check.Measurements == set).Island}");
        result.AppendLine();
        return result.ToString();
    }

    /// <summary>
    /// Opens a new alarm with a fresh ID at value 1 and records it as the current alarm for that
    /// island key.
    /// </summary>
    private IMeasurement GenerateIslandAlarm(IEnumerable<IslandingPMU> island, string islandKey, Ticks time)
    {
        AlarmMeasurement measurement = new()
        {
            Timestamp = time,
            Value = 1.0D,
            AlarmID = Guid.NewGuid(),
            Metadata = OutputMeasurements[0].Metadata
        };

        // now track the current island so that we do not keep on alarming!
        m_currentIslands.Add(islandKey, measurement.AlarmID);

        IslandingAlarm alarmInformation = new IslandingAlarm()
        {
            Devices = [.. island.Select(dev => dev.Name)],
            Frequencies = [.. island.SelectMany(dev => dev.Measurements.Frequencies.Select(f => f.SignalID))],
            LatLong = [.. island.Select(d => new double[]{ d.Measurements.Latitude, d.Measurements.Longitude})]
        };

        measurement.SetAlarmDetails(alarmInformation);
        return measurement;
    }

    /// <summary>
    /// Emits value 0 under an existing alarm ID to mark the island as rejoined.
    /// </summary>
    private IMeasurement CloseIslandAlarm(Guid alarmID, Ticks ticks)
    {
        AlarmMeasurement measurement = new()
        {
            Timestamp = ticks,
            Value = 0.0D,
            AlarmID = alarmID,
            Metadata = OutputMeasurements[0].Metadata
        };

        // The close event carries the details already held on the new measurement, not the device
        // list from when the island opened.
        measurement.SetAlarmDetails(measurement.GetAlarmDetails<IslandingAlarm>());
        return measurement;
    }
    #endregion


    #region [ Class VFSet ]

    /// <summary>
    /// Represents a  V-Phasor and Frequency Measruement Pair
    /// </summary>
    public class VFSet
    {
        /// <summary>
        /// Latitude and longitude default to NaN when the device has no location in the
        /// configuration.
        /// </summary>
        public string DeviceLabel { get; set; }

        public MeasurementKey[] VoltageAngle { get; set; }

        public MeasurementKey[] VoltageMagnitude { get; set; }

        public MeasurementKey[] Frequencies { get; set; } = [];
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
    }
    #endregion
}
