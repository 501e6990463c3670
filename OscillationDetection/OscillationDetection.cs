/*
 * Runs oscillation detection as a calculated-measurement adapter. Initialize copies the frame rate
 * and nominal frequency into the shared data quality settings. It then turns settings into one
 * OscillationSubBandDetector per frequency band, builds the device set with metadata and quality
 * flags, and requires exactly one output measurement. Each PublishFrame computes a median
 * frequency, loads every device's phasors, and runs the data quality check. It then derives P and
 * Q from valid phasors and passes the frame to each sub-band detector. The notification methods
 * publish alarm measurements carrying an oscillation GUID, with value 1 at start and 0 at end.
 */
namespace OscillationDetection;

using System.ComponentModel;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using AlgorithmCommonLibrary;
using Gemstone;
using Gemstone.Data.DataExtensions;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using MathNet.Numerics.Statistics;
using PowerCalculations;

/// <summary>
/// This adapter is used for oscillation detection and notification.
/// </summary>
[Description("Osci-Detection: Detect oscillation with PMU Data, and notify OSL.")]
public class OscillationDetection : VIFCalculatedMeasurementBase
{
    #region [  Members  ]

    /// <summary>
    /// Key of the single output measurement; while it is null, the Notify methods only log.
    /// </summary>
    private MeasurementKey? m_oscillationAlarmKey;
    /// <summary>
    /// Start time of the most recent notified oscillation. MinValue means none yet, which keeps it
    /// out of Status.
    /// </summary>
    private Ticks m_lastOscillation = Ticks.MinValue;
    private readonly List<OscillationSubBandDetector> m_subBandDetectors = [];
    /// <summary>
    /// Details of the last start alarm, shown in Status.
    /// </summary>
    private OscillationAlarm? m_lastDetails;
    /// <summary>
    /// Rebuilt by UpdateVISets during Initialize; empty until then.
    /// </summary>
    protected DeviceExtension[] deviceSet = [];
    #endregion

    #region [  Properties  ]

    /// <summary>
    /// Sub-band of oscillation frequency. Format: low1,high1|low2,high2|low3,high3|... 
    /// </summary>
    [ConnectionStringParameter]
    [Description("Sub-band of oscillation frequency. Format: low1,high1|low2,high2|low3,high3|...")]
    [DefaultValue("0.2,15")]
    public string? SubBandOscillationFrequency { get; set; }
    /// <summary>
    /// P and Q oscillation magnitude threshold (MW or MVar) for each sub-band. Format: p1,q1|p2,q2|p3,q3|...
    /// </summary>
    [ConnectionStringParameter]
    [Description("P and Q oscillation magnitude threshold (MW or MVar) for each sub-band. Format: p1,q1|p2,q2|p3,q3|...")]
    [DefaultValue("")]
    public string? SubBandOscillationMagnitudeThreshold { get; set; }
    /// <summary>
    /// Oscillation duration threshold for each sub-band. Format: t1|t2|t3|... In second
    /// </summary>
    [ConnectionStringParameter]
    [Description("Oscillation duration threshold for each sub-band. Format: t1|t2|t3|... In second")]
    [DefaultValue("")]
    public string? SubBandOscillationDurationThreshold { get; set; }
    /// <summary>
    /// Default threshold of active power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Default threshold of active power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.")]
    [DefaultValue(2.0d)]
    public double OscillationMagnitudeThresholdP { get; set; }
    /// <summary>
    /// Default threshold of reactive power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Default threshold of reactive power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.")]
    [DefaultValue(2.0d)]
    public double OscillationMagnitudeThresholdQ { get; set; }
    /// <summary>
    /// In second. Default threshold of oscillation duration for all sub-band if SubBandOsciDurationThreshold is not specified.
    /// </summary>
    [ConnectionStringParameter]
    [Description("In second. Default threshold of oscillation duration for all sub-band if SubBandOsciDurationThreshold is not specified.")]
    [DefaultValue(120.0d)]
    public double OscillationDurationThreshold { get; set; }
    /// <summary>
    /// Default threshold of the ratio of maxPSD/averagePSD.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Default threshold of the ratio of maxPSD/averagePSD.")]
    [DefaultValue(150.0d)]
    public double MaxPSDRatioThreshold { get; set; }
    /// <summary>
    /// The interval for re-triggerring OSL if an oscillation's duration is very long in seconds. 0 means no retriggering
    /// </summary>
    [ConnectionStringParameter]
    [Description("The interval for re-triggerring OSL if an oscillation's duration is very long in seconds. 0 means no retriggering ")]
    [DefaultValue(0.0d)]
    public double ReTriggerSameEventInterval { get; set; }
    /// <summary>
    /// Specifies the Folder where the html Reporst are being saved.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Specifies the Folder where the html Reporst are being saved.")]
    [DefaultValue("")]
    public string? ReportFolder { get; set; }

    /// <summary>
    /// This measurement will not work with temporal sessions due to its need to synchronize frames across eligable phasor data.
    /// </summary>
    public override bool SupportsTemporalProcessing => false;

    /// <summary>
    /// Gets the descriptive status of this adapter.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            if (m_lastOscillation > Ticks.MinValue)
            {
                status.AppendFormat("Last Oscillation Detected at: {0}", m_lastOscillation);
                status.AppendLine();

                if (m_lastDetails is not null)
                    status.Append(m_lastDetails.WriteToFile());
            }

            // The base status always follows, after a blank line.
            status.AppendLine();
            status.Append(base.Status);

            return status.ToString();
        }
    }

    #endregion

    #region [  Public Code  ] 

    /// <summary>
    /// Initialize <see cref="OscillationDetection"/>.
    /// </summary>
    public override void Initialize()
    {
        // The steps below read FramesPerSecond, Settings, VIFSets and DataSource from the base
        // type, so its initialization comes first.
        base.Initialize();
        // These are static settings, so every DataQualityFlag in the process shares the values
        // last set here.
        DataQualityFlag.FramesPerSecond = FramesPerSecond;
        DataQualityFlag.NominalFrequency = GlobalSettings.Default.NominalFrequency;

        InitializeParameters();
        UpdateVISets();

        // The single output's key is used by both Notify methods for the alarm measurements.
        if (OutputMeasurements is null || OutputMeasurements.Length != 1)
            throw new InvalidOperationException("Exactly one output measurement must be specified for the detected oscillation detection");

        m_oscillationAlarmKey = OutputMeasurements[0].Key;
    }

    private void UpdateVISets()
    {
        // Row loaders that map DataRow columns onto the model types.
        Func<DataRow, ActiveMeasurement> loadMeasurement = TableOperations<ActiveMeasurement>.LoadRecordFunction();
        Func<DataRow, PhasorValues> loadPhasor = TableOperations<PhasorValues>.LoadRecordFunction();

        // Copies each VIFSet into a new DeviceExtension, so the metadata set below is written to
        // these copies, not to VIFSets.
        deviceSet = VIFSets.Select(s => new DeviceExtension()
        {
            CurrentAngle = s.CurrentAngle,
            CurrentMagnitude = s.CurrentMagnitude,
            VoltageAngle = s.VoltageAngle,
            VoltageMagnitude = s.VoltageMagnitude,
            CurrentLabel = s.CurrentLabel,
            DeviceLabel = s.DeviceLabel,
            Frequencies = s.Frequencies
        }).ToArray();

        foreach (DeviceExtension extension in deviceSet)
        {
            // Finds the current magnitude by its measurement key in ActiveMeasurements, then finds
            // its phasor through that row's signal ID.
            ActiveMeasurement? currentMeasurement = loadMeasurement(DataSource?.Tables["ActiveMeasurements"]?.Select($"ID = '{extension.CurrentMagnitude}'").FirstOrDefault()!);
            PhasorValues? phasorValues = loadPhasor(DataSource?.Tables["PhasorValues"].Select($"MagnitudeSignalID = '{currentMeasurement?.SignalID}'").FirstOrDefault()!);

            //make sure the metadata is ok
            if (currentMeasurement is null || phasorValues is null)
            {
                // A device whose metadata is not found stays in deviceSet, but its location,
                // phase, quality flags, labels and values are left unset.
                OnStatusMessage(MessageLevel.Error, $"Unable to find current measurement with ID '{extension.CurrentMagnitude}'.");
                continue;
            }

            extension.BaseKV = currentMeasurement.BaseKV;
            extension.Latitude = currentMeasurement.Latitude;
            extension.Longitude = currentMeasurement.Longitude;
            // A null phase becomes "+".
            extension.Phase = currentMeasurement.Phase?.ToString() ?? "+";
            extension.CurrentDataQualityFlag = new DataQualityFlag();
            // One quality flag and one label per voltage magnitude, in the same order used to
            // index Voltages and VoltageAngle.
            extension.VoltageDataQualityFlag = extension.VoltageMagnitude.Select(i => new DataQualityFlag()).ToArray();
            extension.VoltagePhasorLabel = extension.VoltageMagnitude.Select(voltageMagnitude =>
            {
                ActiveMeasurement? voltageMeasurement = loadMeasurement(DataSource?.Tables["ActiveMeasurements"]?.Select($"ID = '{voltageMagnitude}'").FirstOrDefault()!);
                PhasorValues? voltagePhasor = loadPhasor(DataSource?.Tables["PhasorValues"].Select($"MagnitudeSignalID = '{voltageMeasurement?.SignalID}'").FirstOrDefault()!);

                // A voltage phasor that cannot be resolved gets an empty label.
                return voltagePhasor?.Label ?? "";
            }).ToArray();
            // Allocates Current, Voltages and PQ so that PublishFrame can assign into them.
            extension.ClearValues();
        }
    }

    private void InitializeParameters()
    {
        // Values are re-read from Settings. A missing or unparsable number falls back to the value
        // in its else branch, e.g. 1.0 for the P threshold and 0.5 for Q.
        Dictionary<string, string> parameters = Settings;

        if (parameters.TryGetValue("OscillationMagnitudeThresholdP", out string? setting) && double.TryParse(setting, out double doubleValue))
            OscillationMagnitudeThresholdP = doubleValue;
        else
            OscillationMagnitudeThresholdP = 1.0d;
        if (parameters.TryGetValue("OscillationMagnitudeThresholdQ", out setting) && double.TryParse(setting, out doubleValue))
            OscillationMagnitudeThresholdQ = doubleValue;
        else
            OscillationMagnitudeThresholdQ = 0.5d;
        if (parameters.TryGetValue("OscillationDurationThreshold", out setting) && double.TryParse(setting, out doubleValue))
            OscillationDurationThreshold = doubleValue;
        else
            OscillationDurationThreshold = 150d;
        if (parameters.TryGetValue("MaxPSDRatioThreshold", out setting) && double.TryParse(setting, out doubleValue))
            MaxPSDRatioThreshold = doubleValue;
        else
            MaxPSDRatioThreshold = 150d;
        if (parameters.TryGetValue("ReTriggerSameEventInterval", out setting) && double.TryParse(setting, out doubleValue))
            ReTriggerSameEventInterval = doubleValue;
        else
            ReTriggerSameEventInterval = 0.0d;
        if (parameters.TryGetValue("ReportFolder", out setting))
            ReportFolder = setting;
        else
            ReportFolder = "";

        List<List<double>>? bandSet = null;
        List<List<double>>? magSet = null;
        List<List<double>>? durSet = null;

        if (parameters.TryGetValue("SubBandOscillationFrequency", out setting))
        {
            bandSet = GetSubBandParameters(setting);
        }

        if (parameters.TryGetValue("SubBandOscillationMagnitudeThreshold", out setting))
        {
            magSet = GetSubBandParameters(setting);
        }

        if (parameters.TryGetValue("SubBandOscillationDurationThreshold", out setting))
        {
            durSet = GetSubBandParameters(setting);
        }

        // Without a band setting, or when no band parses, a single 0.2 to 15 band is used.
        bandSet ??= [];
        if (bandSet.Count == 0)
        {
            bandSet.Add([0.2, 15]);
        }

        // Bands, magnitude pairs and durations are matched by position: entry i of each list
        // configures band i. A missing or short entry falls back to the global thresholds. Each
        // band entry needs at least two numbers, because [0] and [1] are read as its low and high
        // edges.
        for (int i = 0; i < bandSet.Count; i++)
        {
            double magThreP = OscillationMagnitudeThresholdP;
            double magThreQ = OscillationMagnitudeThresholdQ;
            double durationThre = OscillationDurationThreshold;
            // Example: "2,1|3" gives band 0 the thresholds P=2 and Q=1. Band 1 has only one
            // number, so its P and Q keep the defaults.
            if (magSet is not null && magSet.Count > i && magSet[i].Count >= 2)
            {
                magThreP = magSet[i][0];
                magThreQ = magSet[i][1];
            }

            //Read duration threshold
            if (durSet is not null && durSet.Count > i && durSet[i].Count > 0)
            {
                durationThre = durSet[i][0];
            }
            // The order of this list sets the order in which the bands see each frame.
            OscillationSubBandDetector subBandDetector = new(this, bandSet[i][0], bandSet[i][1], magThreP, magThreQ, durationThre, FramesPerSecond)
            {
                MaxPSDRatioThreshold = MaxPSDRatioThreshold,
                ReTriggerSameEventInterval = ReTriggerSameEventInterval
            };

            m_subBandDetectors.Add(subBandDetector);
        }
    }

    /// <summary>
    /// Splits "a,b|c,d" on '|' and pulls the numbers out of each part with a regex. For example,
    /// "0.2,1|1,3" gives [[0.2,1],[1,3]]. Empty input yields an empty list.
    /// Parts with no number are skipped, so later bands shift to earlier positions.
    /// </summary>
    private static List<List<double>> GetSubBandParameters(string parameters)
    {
        List<List<double>> ret = [];
        if (parameters is null || parameters.Length < 1)
        {
            return ret;
        }
        string[] bandSet = parameters.Split('|');
        // Matches unsigned decimals only, so a minus sign is dropped and exponent notation splits
        // into two numbers.
        Regex numReg = new(@"\d+(?:\.\d+)?");
        foreach (string band in bandSet)
        {   //Low, high, MagThre_P, MagThre_Q, DurationThre 
            // Empty parts, such as one left by a trailing '|', are skipped.
            if (band.Length < 1)
            {
                continue;
            }
            MatchCollection parse = numReg.Matches(band.Trim());
            if (parse.Count == 0)
            {
                continue;
            }
            try
            {
                List<double> values = [];
                for (int i = 0; i < parse.Count; i++)
                {
                    if (double.TryParse(parse[i].Value.Trim(), out double v))
                    {
                        values.Add(v);
                    }
                    else
                    {
                        // Thrown only to reach the catch below, which logs the error and drops
                        // this band while the remaining bands still parse.
                        throw new ArgumentException("Invalid band parameter value: " + parse[i].Value);
                    }
                }
                ret.Add(values);
            }
            catch (Exception ex)
            {
                ComFunc.WriteException(ex, "Failed to parse the sub-band parameters.");
            }

        }
        return ret;
    }

    /// <summary>
    /// Records new measurements and passes them to subscribed clients for processing.
    /// </summary>
    protected override void PublishFrame(IFrame frame, int index)
    {
        //Robust frequency: median of adjusted frequency measurements of all devices
        double robustFreq = deviceSet.SelectMany(s => s.Frequencies)
            .Select(s =>
                frame.Measurements.TryGetValue(s, out IMeasurement? measurement) ? measurement.AdjustedValue : double.NaN)
            .Where(f => !double.IsNaN(f))
            .Median();

        //Get calculated current, voltage phasors and PQ of each device
        foreach (DeviceExtension extension in deviceSet)
        {
            // Reset each frame, so a missing measurement reads as NaN rather than the previous
            // frame's value.
            extension.ClearValues();
            // Magnitude goes to Value2 and angle to Value1, the layout that DataQualityFlag and
            // the P/Q formulas read.
            if (frame.Measurements.TryGetValue(extension.CurrentMagnitude, out IMeasurement? temp))
                extension.Current.Value2 = temp.AdjustedValue;
            if (frame.Measurements.TryGetValue(extension.CurrentAngle, out temp))
                extension.Current.Value1 = temp.AdjustedValue;

            // Loops over VoltageAngle while indexing VoltageMagnitude and Voltages, so all three
            // must have the same length.
            for (int i = 0; i < extension.VoltageAngle.Length; i++)
            {
                if (frame.Measurements.TryGetValue(extension.VoltageMagnitude[i], out temp))
                    extension.Voltages[i].Value2 = temp.AdjustedValue;
                if (frame.Measurements.TryGetValue(extension.VoltageAngle[i], out temp))
                    extension.Voltages[i].Value1 = temp.AdjustedValue;
            }
        }

        // Runs before the P/Q step, whose validity tests read the flags this call updates.
        DataQualityCheck.CheckDataQuality(frame.Timestamp, robustFreq, deviceSet);

        //Real-power and reactive power
        foreach (DeviceExtension extension in deviceSet)
        {
            // A device with an invalid current keeps PQ at NaN for this frame.
            if (!extension.CurrentDataQualityFlag.IsValid)
                continue;
            bool voltageFlag = false;
            int voltageInd = 0;
            // Picks the first voltage whose flag is valid; if none is valid, PQ stays NaN.
            for (; voltageInd < extension.VoltageMagnitude.Length; voltageInd++)
            {
                if (extension.VoltageDataQualityFlag[voltageInd].IsValid)
                {
                    voltageFlag = true;
                    break;
                }
            }
            if (voltageFlag)
            {
                // Three times I·V·cos(θI−θV)/1e6, with the angles converted from degrees to
                // radians. Example: 100 A and 100 kV with equal angles give 3*100*100000/1e6 = 30
                // MW.
                extension.PQ.Value1 = extension.Current.Value2 * extension.Voltages[voltageInd].Value2 * Math.Cos((extension.Current.Value1 - extension.Voltages[voltageInd].Value1) / 180d * Math.PI) / 1e6 * 3;   // MW

                // The same product with sine gives MVar. If the current angle leads the voltage by
                // 90 degrees, the 30 MW example becomes 30 MVar and P becomes zero.
                extension.PQ.Value2 = extension.Current.Value2 * extension.Voltages[voltageInd].Value2 * Math.Sin((extension.Current.Value1 - extension.Voltages[voltageInd].Value1) / 180d * Math.PI) / 1e6 * 3;           //MVar

            }
        }

        // Band-pass filter on PQ signals to detect oscillations in certain frequency band
        foreach (OscillationSubBandDetector subBandDetector in m_subBandDetectors)
        {
            // The timestamp is set on the detector before Detect is called with the same time.
            subBandDetector.CurrentTime = frame.Timestamp;
            subBandDetector.Detect(frame.Timestamp, deviceSet);
        }

        // Log detector buffer statistics every 10 seconds
        if (new DateTime(frame.Timestamp).Second % 10 != 0 || index != 0)
            return;

        // Reached only for frame index 0 of a second whose seconds value is a multiple of 10, so
        // about once every 10 s.
        StringBuilder sb = new();
        foreach (OscillationSubBandDetector subBandDetector in m_subBandDetectors)
        {
            int objCountBuf = 0;
            int objCountEnv = 0;
            // Sums the buffer object counts over every detector in the band for the log line.
            foreach (KeyValuePair<string, Detector> item in subBandDetector.AllDetectors)
            {
                objCountBuf += item.Value.GetMemoryObjCount_buf();
                objCountEnv += item.Value.GetMemoryObjCount_env();
            }
            sb.Clear();
            sb.Append($"***SubBandDetection:[{subBandDetector.FreqBandLow}--{subBandDetector.FreqBandHigh}]. Detectors:{subBandDetector.AllDetectors.Count}, total data object count in buffer:{objCountBuf}/{objCountEnv}");

            ComFunc.WriteLog(sb.ToString());
        }
    }

    #endregion

    #region [  Notification Subscription ]
    /// <summary>
    /// Callback function called by detector class to notify or update the notification of oscillation start.
    /// </summary>
    /// <param name="timestampNow"></param>
    /// <param name="oscillationGuid"></param>
    /// <param name="oscillationStartTime"></param>
    /// <param name="oscillationFrequency"></param>
    /// <param name="votedDetectors"></param>
    public void Notify_OscillationStart(DateTime timestampNow, Guid oscillationGuid, DateTime oscillationStartTime, double oscillationFrequency, List<Detector> votedDetectors)
    {
        // Recorded before the key check, so Status shows the oscillation even without an output
        // measurement.
        m_lastOscillation = oscillationStartTime;
        if (m_oscillationAlarmKey is null)
        {
            return;
        }
        try
        {
            // Create an alarm measurement and raise it
            AlarmMeasurement measurement = new()
            {
                Timestamp = timestampNow.Ticks,
                AlarmTimestamp = oscillationStartTime.Ticks,
                Value = 1.0d,
                AlarmID = oscillationGuid,
                Metadata = m_oscillationAlarmKey.Metadata
            };

            // Device and current labels are joined without a separator.
            string deviceNames = "";
            List<Guid> voltages = [];
            foreach (Detector detector in votedDetectors)
            {
                if (detector.MeasurementMetadata is not null)
                {
                    deviceNames += detector.MeasurementMetadata.DeviceLabel + "_" + detector.MeasurementMetadata.CurrentLabel;
                    // Reads the first voltage magnitude of each voted device, so each device needs
                    // at least one.
                    voltages.Add(detector.MeasurementMetadata.VoltageMagnitude[0].SignalID);
                }
            }

            ComFunc.WriteLog($"***Notify Start: GUID={oscillationGuid}; Start Time={oscillationStartTime:yyyy-MM-dd HH:mm:ss.fff}; Freq={oscillationFrequency}", ComFunc.LogCfgNotification);
            ComFunc.WriteLog($"\t Voted Measurements Tag: {deviceNames}", ComFunc.LogCfgNotification);

            // First() throws on an empty votedDetectors list. Like any failure below, that is
            // caught and logged, and no alarm is published.
            OscillationAlarm details = new()
            {
                SignalTag = votedDetectors.First().MeasurementMetadata!.CurrentMagnitude.SignalID,
                AlarmTime = oscillationStartTime,
                Name = $"Oscillation {m_oscillationAlarmKey}",
                VoltageSignalID = voltages.Count > 0 ? voltages[0] : Guid.Empty,
                Frequency = oscillationFrequency,
                Tags = votedDetectors.Select(item => item.MeasurementMetadata!.CurrentLabel).ToArray(),
                LatLong = votedDetectors.Select(d => new[] { d.MeasurementMetadata!.Latitude, d.MeasurementMetadata!.Longitude }).ToArray(),
            };

            // Labels are resolved from the first voted detector's current signal. The phasor's
            // AlternateLabel is preferred over Label, and the device's AlternateAcronym over Name,
            // where the metadata has those columns.
            DataRow? currentRow = DataSource.Tables["ActiveMeasurements"]?.Select($"SignalID = '{details.SignalTag}'").FirstOrDefault();
            DataRow? deviceRow = DataSource.Tables["Device"]?.Select($"Acronym = '{currentRow?.ConvertField<string>("Device")}'").FirstOrDefault();
            DataRow? phasorRow = DataSource.Tables["PhasorValues"]?.Select($"MagnitudeSignalID = '{details.SignalTag}'")?.FirstOrDefault();

            details.PhasorLabel = phasorRow?.Table.Columns.Contains("AlternateLabel") == true ? phasorRow.ConvertField<string>("AlternateLabel") ?? "" : "";

            if (string.IsNullOrWhiteSpace(details.PhasorLabel))
                details.PhasorLabel = phasorRow?.ConvertField<string>("Label") ?? "";

            details.DeviceLabel = deviceRow?.Table.Columns.Contains("AlternateAcronym") == true ? deviceRow.ConvertField<string>("AlternateAcronym") ?? "" : "";

            if (string.IsNullOrWhiteSpace(details.DeviceLabel))
                details.DeviceLabel = deviceRow?.ConvertField<string>("Name") ?? "";

            details.CurrentTag = currentRow?.ConvertField<string>("PointTag") ?? "";

            // Kept for Status before the alarm is raised.
            m_lastDetails = details;
            measurement.SetAlarmDetails(details);
            OnNewMeasurements(new List<IMeasurement>(1) { measurement });
        }
        catch (Exception ex)
        {
            // Only the message and stack trace are logged; the exception is not rethrown.
            ComFunc.WriteLog($"\t Exception during osci notification. Msg: {ex.Message}\r\n Stack:{ex.StackTrace}", ComFunc.LogCfgNotification);
        }
    }

    /// <summary>
    /// Callback function called by detector class to notify or update the notification of oscillation end.
    /// </summary>
    /// <param name="timestampNow"></param>
    /// <param name="oscillationGuid"></param>
    /// <param name="oscillationEndTime"></param>
    public void Notify_UpdateOscillationEnd(DateTime timestampNow, Guid oscillationGuid, DateTime oscillationEndTime)
    {
        // Logged even when no output key is configured.
        ComFunc.WriteLog($"***Notify End: GUID={oscillationGuid}; End Time={oscillationEndTime:yyyy-MM-dd HH:mm:ss.fff};", ComFunc.LogCfgNotification);
        if (m_oscillationAlarmKey is null)
        {
            return;
        }

        // Create an alarm measurement and raise it
        AlarmMeasurement measurement = new()
        {
            Timestamp = timestampNow.Ticks,
            AlarmTimestamp = oscillationEndTime.Ticks,
            Value = 0.0d,
            AlarmID = oscillationGuid,
            Metadata = m_oscillationAlarmKey.Metadata
        };

        measurement.SetAlarmDetails(measurement.GetAlarmDetails<OscillationAlarm>());

        // Value 0 with the oscillationGuid passed in, so this pairs with the start alarm raised
        // under the same GUID.
        OnNewMeasurements(new List<IMeasurement>(1) { measurement });
    }
    #endregion
}
