using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Newtonsoft.Json;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace OscillationSourceLocationAdapters
{
    /// <summary>
    /// DEF EMS Alarm: generates a message file for EMS for an oscillation source identification.
    /// </summary>
    /// <remarks>
    /// Signal adapters of this type will monitor raised DEF identification alarms and write
    /// an EMS alarm message file for each.
    /// </remarks>
    [Description("DEF EMS Alarm: generates a message for EMS containing information about an oscillation.")]
    public class EMSAlarmMsgAdapter : FacileActionAdapterBase
    {
        #region [ Members ]

        private MeasurementKey m_eventMeasurement;
        private readonly LongSynchronizedOperation m_createMessage;
        private ConcurrentQueue<IdentificationDetails> m_identificationQueue;

        #endregion

        #region [ Constructors ]

        public EMSAlarmMsgAdapter()
        {
            m_createMessage = new LongSynchronizedOperation(SendAlarm, ex => OnProcessException(MessageLevel.Error, ex));
        }

        #endregion

        #region [ Properties ]

        [ConnectionStringParameter]
        [Description("Directory in which outputfiles are written.")]
        [DefaultValue(@"C:\EMS\Alarms")]
        public string OutputDirectory { get; set; }

        [ConnectionStringParameter]
        [Description("Name of the output file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
        [DefaultValue(@"OscillationAlarm_{Timestamp:yyyyMMdd_HHmmss}")]
        public string OutputFileName { get; set; }

        /// <summary>
        /// Gets or sets the output measurements that this
        /// <see cref="FacileActionAdapterBase"/> will produce, if any.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new IMeasurement[] OutputMeasurements
        {
            get => base.OutputMeasurements;
            set => base.OutputMeasurements = value;
        }

        /// <summary>
        /// Gets a flag that determines if this <see cref="EMSAlarmMsgAdapter"/>
        /// supports temporal processing as set by any <c>ProcessingInterval</c> defined in <see cref="CustomActionAdapterBase.Settings"/>, if any.
        /// </summary>
        public override bool SupportsTemporalProcessing => false;

        #endregion

        #region [ Methods ]

        /// <summary>
        /// Initializes the <see cref="EMSAlarmMsgAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            Dictionary<string, string> settings = Settings;

            // Validate input event measurement
            if (InputMeasurementKeys == null || InputMeasurementKeys.Length != 1)
                throw new InvalidOperationException("Exactly 1 valid event measurement is required.");

            // The full path is resolved here so that relative directories are fixed against the
            // working directory once, at start-up.
            if (settings.TryGetValue(nameof(OutputDirectory), out string setting))
                OutputDirectory = Path.GetFullPath(setting);
            else
                OutputDirectory = @"C:\EMS\Alarms";

            if (settings.TryGetValue(nameof(OutputFileName), out setting))
                OutputFileName = setting;
            else
                OutputFileName = @"OscillationAlarm_{Timestamp:yyyyMMdd_HHmmss}";
            // The queue is created during initialization, so GetShortStatus and queued
            // measurements assume Initialize has already run.
            m_identificationQueue = new ConcurrentQueue<IdentificationDetails>();
        }
        private void SendAlarm()
        {
            // Drains the whole queue in one pass, so identifications enqueued while a pass is
            // running are still written; the long synchronized operation keeps passes from
            // overlapping.
            while (m_identificationQueue.TryDequeue(out IdentificationDetails result))
            {
                SendAlarm(result);
            }
        }
        private void SendAlarm(IdentificationDetails identification)
        {
            using AdoDataConnection connection = new AdoDataConnection(Gemstone.Configuration.Settings.Instance);
            {
                TableOperations<EventDetails> eventTable = new(connection);
                // The identification only carries the computation's event ID; the computation
                // record in turn names the oscillation event, so the two lookups must run in this
                // order.
                EventDetails computationEventDetails = eventTable.QueryRecordWhere("EventGuid = {0}", identification.ComputationID);
                if (computationEventDetails is null)
                {
                    OnStatusMessage(MessageLevel.Error, $"Could not find computation details using eventID {identification.ComputationID}");
                    return;
                }

                ComputationDetails computation = JsonConvert.DeserializeObject<ComputationDetails>(computationEventDetails.Details);

                if (computation is null)
                {
                    OnStatusMessage(MessageLevel.Error, "Could not deserialize computation details");
                    return;
                }

                // A missing oscillation record drops this identification without writing a file or
                // retrying it.
                EventDetails eventDetails = eventTable.QueryRecordWhere("EventGuid = {0}", computation.OscillationID);

                if (eventDetails is null)
                {
                    OnStatusMessage(MessageLevel.Error, $"Could not find oscillation alarm details using eventID {computation.OscillationID}");
                    return;
                }

                OnStatusMessage(MessageLevel.Info, "EMS_Alarm adapter found oscillation details.");

                // A null end time means the oscillation has not ended yet; OutputMessage reports
                // "Ongoing" in that case and "Ceased" otherwise.
                DateTime? oscEnd = eventDetails.EndTime;
                OscillationAlarm oscillation = JsonConvert.DeserializeObject<OscillationAlarm>(eventDetails.Details);

                if (oscillation is null)
                {
                    OnStatusMessage(MessageLevel.Error, $"Could not deserialize oscillation alarm details");
                    return;
                }

                // The file name uses the identification alarm time, not the oscillation start
                // time, so two identifications with the same second overwrite each other's file.
                // With the default pattern, an alarm time of 14:05:09 on a given day yields a name
                // like OscillationAlarm_yyyyMMdd_140509, with no extension added.
                string filePath = Path.Combine(OutputDirectory, OutputFileName.Interpolate(new { Timestamp = identification.AlarmTime }));

                // Write to file
                try
                {
                    // The directory is created on demand so a fresh install does not fail the
                    // first write; any I/O error is only reported as a warning and the
                    // identification is not requeued.
                    if (!Directory.Exists(OutputDirectory))
                        Directory.CreateDirectory(OutputDirectory);

                    using StreamWriter outputFile = new(filePath);

                    string message = OutputMessage(oscillation, computation, identification, oscEnd);
                    outputFile.Write(message);

                    outputFile.Close();
                }
                catch (Exception ex)
                {
                    OnStatusMessage(MessageLevel.Warning, $"Could not write report file {filePath}: {ex.Message}");
                }
            }
        }
        private string OutputMessage(OscillationAlarm oscillation, ComputationDetails computation, IdentificationDetails identification, DateTime? oscEnd)
        {
            // Find max source generator impact (P or Q) and associated MVA rating
            // Frequencies below 1 Hz get a third decimal so low-frequency modes keep their
            // resolution, e.g. 0.254 gives "0.254" while 1.254 gives "1.25".
            string frequency = oscillation.Frequency.ToString(oscillation.Frequency >= 1.0D ? "F2" : "F3");
            string magStat;
            MagnitudeInfo magInfo;
            // Only the first entry of each list is compared, which assumes both lists are sorted
            // largest first and hold at least one item; on a tie the reactive value is reported.
            if(computation.PMagDesc[0].Magnitude > computation.QMagDesc[0].Magnitude)
            {
                magStat = computation.PMagDesc[0].Magnitude.ToString("F0") + "MW";
                magInfo = computation.PMagDesc[0];
            }
            else
            {
                magStat = computation.QMagDesc[0].Magnitude.ToString("F0") + "MVar";
                magInfo = computation.QMagDesc[0];
            }
            // Example result: "120MW 0.254Hz SubA@Line1".
            magStat = $"{magStat} {frequency}Hz {magInfo.Substation}@{magInfo.Line}";
            string isCeased = oscEnd.HasValue ? "Ceased" : "Ongoing";
            string sourceID = "No source identified";
            // A source is reported only when at least one substation was ranked; station and unit
            // are appended only when present, giving e.g. "Source:Area,Station,Unit".
            if(identification.Rank_CDEF.NumberOfSubstations>0)
            {
                sourceID = $"Source:{identification.Rank_CDEF.Area}";
                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Station))
                {
                    sourceID = $"{sourceID},{identification.Rank_CDEF.Station}";
                }
                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Unit))
                {
                    sourceID = $"{sourceID},{identification.Rank_CDEF.Unit}";
                }
            }
            // The whole message is one line: "OSL <alarm time> <magnitude> <frequency>Hz
            // <substation>@<line>; <source>; <Ceased|Ongoing>".
            return $"OSL {computation.AlarmTime} {magStat}; {sourceID}; {isCeased}";
        }

        /// <summary>
        /// Gets a short one-line status of this <see cref="EMSAlarmMsgAdapter"/>.
        /// </summary>
        /// <param name="maxLength">Maximum number of available characters for display.</param>
        /// <returns>A short one-line summary of the current status of this <see cref="FacileActionAdapterBase"/>.</returns>
        public override string GetShortStatus(int maxLength)
        {
            StringBuilder status = new StringBuilder();

            // Show queued measurements pending for identification
            status.AppendFormat($"Currently waiting to process: {m_identificationQueue.Count} events");

            // The status text is cut to the display width, which may hide the event count on
            // narrow displays.
            return status.ToString().TruncateRight(maxLength);
        }

        // Queues measurements for asynchronous processing.
        /// <summary>
        /// Queues one collections of measurements for processing.
        /// </summary>
        /// <param name="measurements">Measurements to queue for processing.</param>
        public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            foreach (IMeasurement measurement in measurements)
            {
                OnStatusMessage(MessageLevel.Info, "EMS_Alarm adapter received input measurements.");
                // Check if an alarm has been raised
                if ((measurement is AlarmMeasurement alarm) && alarm.Value == (double)State.Raised)
                {
                    // Deserialize alarm details
                    IdentificationDetails identification = alarm.GetAlarmDetails<IdentificationDetails>();

                    // Alarms whose details cannot be read are skipped, so they never reach the
                    // queue.
                    if (identification is null)
                    {
                        OnStatusMessage(MessageLevel.Error, "Could not deserialize DEF computation details");
                        continue;
                    }

                    m_identificationQueue.Enqueue(identification);

                    // Only starts a drain when none is running; items enqueued during a running
                    // drain are picked up by its loop, so nothing is left waiting for another
                    // trigger.
                    m_createMessage.TryRunAsync();

                    OnStatusMessage(MessageLevel.Info, $"DEF identification enqueued for identification at {measurement.Timestamp}.");
                }
            }
        }
    }

    #endregion
}
