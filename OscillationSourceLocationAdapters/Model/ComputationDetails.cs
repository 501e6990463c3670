using System;
using System.Text;
using Gemstone.Data.Model;
using System.Linq;
using OscillationDetection;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Details obtained by this algorithm when computing the bija coefficients.
    /// </summary>
    [EventType("DEFComputation")]
    public class ComputationDetails : IEventType
    {
        /// <summary>
        /// The names of all of the lines in queue.
        /// </summary>
        public EMSName[] LineNames { get; set; }

        /// <summary>
        /// The method flag (for reference).
        /// </summary>
        public DEMethod MethodFlag { get; set; }

        /// <summary>
        /// The status of the PMU.
        /// </summary>
        public DataStatus PMUStatus { get; set; }

        /// <summary>
        /// Whether the data is of high enough quality to not have locational implications.
        /// </summary>
        public DataStatus TimeStatus { get; set; }

        /// <summary>
        /// Whether there is tripping involved.
        /// </summary>
        public DataStatus TrippingStatus { get; set; }

        /// <summary>
        /// The initial K Factor (confidence).
        /// </summary>
        public double IntialKFactor { get; set; }

        /// <summary>
        /// The selected K Factor.
        /// </summary>
        public double SelectedKFactor { get; set; }

        /// <summary>
        /// The real time associated with the alarm start.
        /// </summary>
        public DateTime AlarmTime { get; set; }

        /// <summary>
        /// Number of seconds after alarm to begin the study.
        /// </summary>
        public double StudyIntervalStart { get; set; }

        /// <summary>
        /// The end of the study interval, in seconds after alarm.
        /// </summary>
        public double StudyIntervalEnd { get; set; }

        /// <summary>
        /// The guid of the signal associated with the alarm.
        /// </summary>
        public Guid AlarmSignalID { get; set; }

        /// <summary>
        /// The frequency of the alarm, ie. the maximum peak for the processed data.
        /// </summary>
        public double Frequency { get; set; }

        /// <summary>
        /// The location information of each of the generators in this system.
        /// </summary>
        public double[][] LatLong { get; set; }

        /// <summary>
        /// Specifically for the cpsd method.
        /// </summary>
        public double CPSD_Normalizer { get; set; }

        /// <summary>
        /// Specifically for the cpsd method.
        /// </summary>
        public double[] CPSD_P_VPHA { get; set; }

        /// <summary>
        /// Specifically for the cpsd method.
        /// </summary>
        public double[] CPSD_Q_VPHM { get; set; }

        /// <summary>
        /// Specifically for the cpsd method.
        /// </summary>
        public double[] CPSD_Q_VPHA { get; set; }
        /// <summary>
        /// Specifically for the cpsd method.
        /// </summary>
        public double[] CPSD_P_VPHM { get; set; }

        /// <summary>
        /// The MW deviation of all lines.
        /// </summary>
        public MagnitudeInfo[] PMagDesc { get; set; }

        /// <summary>
        /// The MVAr deviation over all lines.
        /// </summary>
        public MagnitudeInfo[] QMagDesc { get; set; }

        /// <summary>
        /// Normalizor for the CDEF method.
        /// </summary>
        public double CDEF_Normalizer { get; set; }

        /// <summary>
        /// Result curve for the CDEF method. 
        /// </summary>
        public double[] CDEF_DECurve { get; set; }

        /// <summary>
        /// Result curve for the CDEF method. 
        /// </summary>
        public double[] CDEF_DECurvePF { get; set; }

        /// <summary>
        /// Result curve for the CDEF method. 
        /// </summary>
        public double[] CDEF_DECurveQV { get; set; }
        /// <summary>
        /// Result curve for the CDEF method. 
        /// </summary>
        public double[] CDEF_DECurveQF { get; set; }
        /// <summary>
        /// Result curve for the CDEF method. 
        /// </summary>
        public double[] CDEF_DECurvePV { get; set; }
        /// <summary>
        /// The studied frequency from the CPSD method. 
        /// </summary>
        public double CPSD_Frequency { get; set; }
        /// <summary>
        /// The source type.
        /// </summary>
        public SourceType SourceType { get; set; }
        /// <summary>
        /// The cumulative power-to-reactive power ratio.
        /// </summary>
        public double CumulativePQRatio { get; set; }
        /// <summary>
        /// The frequency studied.
        /// </summary>
        public double StudiedFrequency { get; set; }
        /// <summary>
        /// The frequency peaks over time.
        /// </summary>
        public SpectraPeaks SpectraPeaks { get; set; }
        /// <summary>
        /// The oscillation id.
        /// </summary>
        public Guid OscillationID { get; set; }
    }

    /// <summary>
    /// Extensions for details.
    /// </summary>
    public static class ComputationDetailsExtension
    {
        /// <summary>
        /// Writes whatever message was emitted from running the DEF algorithm.
        /// </summary>
        /// <param name="details">the details.</param>
        /// <param name="oscillation">extra oscillation details.</param>
        /// <returns>string representing to write to file (CSV)</returns>
        public static string WriteToFile(this ComputationDetails details, OscillationAlarm? oscillation = null)
        {
            // Sections are appended in a fixed order that forms the report layout, and PMagDesc,
            // QMagDesc and SpectraPeaks must be non-null or this throws.
            StringBuilder result = new StringBuilder();
            result.Append("~~~~~~~~~~ DEF Computation report ~~~~~~~~~~~");
            result.AppendLine();

            // The oscillation alarm block is optional and, when given, sits directly below the
            // banner.
            if (oscillation is not null)
            {
                result.AppendLine(oscillation.WriteToFile());
            }

            result.Append(details.WriteDataConditionMessage());
            result.AppendLine();
            result.Append(details.WriteStudyInformation());
            result.AppendLine();
            result.Append(details.WriteSpectrumPeaks());
            result.AppendLine();
            result.AppendFormat("~~~ Peak-to-peak MW magnitude for {0:F3} Hz oscillation ~~~~", details.Frequency);
            result.AppendLine();
            // PMagDesc and QMagDesc are written in their stored order, not re-sorted here.
            result.Append(details.PMagDesc.WriteToFile("MW"));
            result.AppendLine();
            result.AppendFormat("~~~ Peak-to-peak MVAR magnitude for {0:F3} Hz oscillation ~~~~", details.Frequency);
            result.AppendLine();
            result.Append(details.QMagDesc.WriteToFile("MVAR"));
            result.AppendLine();
            result.Append(details.WriteSourceType());

            // With DEMethod.Both, the CDEF section is written before the CPSD section.
            if (details.MethodFlag == DEMethod.Both || details.MethodFlag == DEMethod.CDEF)
            {
                result.Append(details.WriteCDEFResults());
            }

            if (details.MethodFlag == DEMethod.Both || details.MethodFlag == DEMethod.CPSD)
            {
                result.Append(details.WriteCPSDResults());
            }

            return result.ToString();
        }

        private static string WriteDataConditionMessage(this ComputationDetails details)
        {
            StringBuilder result = new StringBuilder();
            // This default message stays for Unknown and any unlisted value, since those cases
            // leave it unchanged.
            string message = "Unable to resolve time condition flag to a status.";
            switch (details.TimeStatus)
            {
                case DataStatus.Success:
                    message = "Sufficient time interval for the DEF method was identified";
                    break;

                case DataStatus.SuspectData:
                    message = "*** Time interval is too short for reliable application of the DEF method";
                    break;

                case DataStatus.BadData:
                    message = "*** Magnitude of oscillations is too small. Alarm could be false.";
                    break;

                case DataStatus.Unknown:
                    break;

                default:
                    break;
            }

            result.Append(message);
            result.AppendLine();
            // The message is reset before the PMU switch so the time-status text cannot carry
            // over.
            message = "Unable to resolve pmu condition flag to a status.";
            switch (details.PMUStatus)
            {
                case DataStatus.Success:
                    message = "PMU data can be used for the DEF method";
                    break;

                case DataStatus.SuspectData:
                    message = "*** Suspect bad PMU data. Alarm could be false";
                    break;

                case DataStatus.BadData:
                    message = "*** Bad PMU data. Alarm is false";
                    break;

                case DataStatus.Unknown:
                    break;

                default:
                    break;
            }

            result.Append(message);
            result.AppendLine();
            // Tripping text follows the tripping flag: Success gives "no tripping", suspect data
            // gives the ring-down suspicion, and any other status keeps the "could be false" text.
            message = "*** Ring down event. Alarm could be false";
            if (details.TrippingStatus == DataStatus.Success)
            {
                message = "No tripping was detected";
            }
            else if (details.TrippingStatus == DataStatus.SuspectData)
            {
                message = "*** Suspect that a ring down event is causing alarm/oscillations";
            }

            result.Append(message);
            result.AppendLine();

            return result.ToString();
        }

        private static string WriteStudyInformation(this ComputationDetails details)
        {
            StringBuilder result = new();
            // The initial K factor is shown here, while WriteSourceType shows the selected one.
            result.Append($"Kfactor= {details.IntialKFactor.ToString("E4")}");
            result.AppendLine();
            // Interval bounds are offsets in seconds from AlarmTime, e.g. alarm 12:00:00 with
            // start 5 and end 65 prints 12:00:05 to 12:01:05, in the current culture's date
            // format.
            result.Append($"Selected study interval from {details.AlarmTime.AddSeconds(details.StudyIntervalStart).ToString()} to {details.AlarmTime.AddSeconds(details.StudyIntervalEnd).ToString()}");
            result.AppendLine();
            return result.ToString();
        }
        private static string WriteSpectrumPeaks(this ComputationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.Append("~~~ Peaks of spectrum sorted by decrease of energy ~~~~");
            result.AppendLine();
            result.Append("Frequency[Hz],Energy[pu]");
            result.AppendLine();
            // Zip pairs frequency and energy by index and stops at the shorter array, so extra
            // entries in either array are dropped.
            var peakOrdering = details.SpectraPeaks.Frequency_Hz.Zip(details.SpectraPeaks.Energy_pu, (f, e) => (f, e));
            // Peaks are listed by energy, highest first.
            foreach ((double freq, double pk) item in peakOrdering.OrderByDescending(peak => peak.Item2))
            {
                result.AppendFormat("{0:F3},{1:F3}", item.freq, item.pk);
                result.AppendLine();
            }

            return result.ToString();
        }

        private static string WriteSourceType(this ComputationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.Append("=== Results of the Oscillation Source Type identification ===");
            result.AppendLine();
            // This default message stays for Unknown and any unlisted source type.
            string message = "Unable to resolve source type flag to message.";
            switch (details.SourceType)
            {
                case SourceType.Unknown:
                    break;
                case SourceType.MWControl:
                    message = "Active power control loop";
                    break;
                case SourceType.VControl:
                    message = "Voltage control loop";
                    break;
                case SourceType.LikelyVControl:
                    message = "No certain identification";
                    break;
                default:
                    break;
            }

            result.Append("The source of oscillation is likely located in: " + message);
            result.AppendLine();
            result.Append($"PQratio = {details.CumulativePQRatio.ToString("E4")}");
            result.AppendLine();
            result.Append($"Studied frequency = {details.StudiedFrequency.ToString("F4")} Hz");
            result.AppendLine();
            // The explicit "\n" plus AppendLine leaves a blank line after the K factor.
            result.Append($"Kfactor = {details.SelectedKFactor.ToString("F4")}\n");
            result.AppendLine();
            return result.ToString();
        }

        private static string WriteCDEFResults(this ComputationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.Append("==== Results of the Complex Dissipating Energy Flow (CDEF) method");
            result.AppendLine();
            result.Append($"Studied Frequency = {details.Frequency.ToString("F3")}");
            result.AppendLine();
            result.AppendLine();
            result.Append("~~~ Dissipating Energy (DE) flow in transmission elements by CDEF");
            result.AppendLine();
            result.Append("Line,DE,DE_PF,DE_QV,DE_QF,DE_PV,DE(MW)");
            result.AppendLine();
            // Rows are ordered by absolute DE, largest first, so strong negative flows rank high;
            // idx keeps the link back to the unsorted arrays.
            foreach ((double val, int idx) item in details.CDEF_DECurve.Select((de, idx) => (de, idx)).OrderByDescending(obj => Math.Abs(obj.de)))
            {
                // Converts normalized DE to MW by the normalizer divided by 1e6, e.g. DE 0.5 with
                // normalizer 2e6 gives 1.000.
                double mwValue = details.CDEF_DECurve[item.idx] * details.CDEF_Normalizer / (1000 * 1000);
                // LineNames and all five CDEF curves must be at least as long as CDEF_DECurve,
                // because they are indexed by the same position.
                result.AppendLine($"{details.LineNames[item.idx].Substation}__{details.LineNames[item.idx].Line}," + $"{details.CDEF_DECurve[item.idx].ToString("F3")}," + $"{details.CDEF_DECurvePF[item.idx].ToString("F3")}," + $"{details.CDEF_DECurveQV[item.idx].ToString("F3")}," + $"{details.CDEF_DECurveQF[item.idx].ToString("F3")}," + $"{details.CDEF_DECurvePV[item.idx].ToString("F3")}," + mwValue.ToString("F3"));
            }

            return result.ToString();
        }

        private static string WriteCPSDResults(this ComputationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.Append("==== Results of the Cross Power Spectra Density (CPSD) method");
            result.AppendLine();
            result.Append($"Studied Frequency = {details.CPSD_Frequency.ToString("F3")}");
            result.AppendLine();
            result.AppendLine();
            result.Append("~~~ Dissipating Energy (DE) flow in transmission elements by CPSD");
            result.AppendLine();
            result.Append("Line,DE,DE_PVa,DE_QV,DE_QVa,DE_PV");
            result.AppendLine();
            // Total DE per line is the sum of the four CPSD components, and rows are ordered by
            // its absolute value, largest first. The other three arrays must be as long as
            // CPSD_P_VPHA.
            foreach ((double val, int idx) item in details.CPSD_P_VPHA.Select((val, idx) => (Val: val + details.CPSD_P_VPHM[idx] + details.CPSD_Q_VPHA[idx] + details.CPSD_Q_VPHM[idx], idx)).OrderByDescending(obj => Math.Abs(obj.Val)))
            {
                // Column order is P_VPHA, Q_VPHM, Q_VPHA, P_VPHM, matching the header names
                // DE_PVa, DE_QV, DE_QVa, DE_PV.
                result.AppendLine($"{details.LineNames[item.idx].Substation}__{details.LineNames[item.idx].Line},{item.val.ToString("F3")}," + $"{details.CPSD_P_VPHA[item.idx].ToString("F3")}," + $"{details.CPSD_Q_VPHM[item.idx].ToString("F3")}," + $"{details.CPSD_Q_VPHA[item.idx].ToString("F3")}," +
                    $"{details.CPSD_P_VPHM[item.idx].ToString("F3")}");
            }

            return result.ToString();
        }
    }
}
