using System;
using System.Text;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Class for saving all details for identification based on voltage angle characteristics.
    /// </summary>
    public class SCADAIdentificationDetails
    {
        /// <summary>
        /// Gets or sets time of alarm.
        /// </summary>
        public DateTime AlarmTime { get; set; }

        /// <summary>
        /// Gets or sets mode frequency.
        /// </summary>
        public double Frequency { get; set; }

        /// <summary>
        /// Gets or sets computation ID used to identify related alarms.
        /// </summary>
        public Guid ComputationID { get; set; }

        /// <summary>
        /// Gets or sets computed mileage for each unit.
        /// </summary>
        public SCADARankDetails[] Rank { get; set; }

        /// <summary>
        /// Gets or sets latitude and longitude of all generators. First index selects the index of the generator, in the order they are written in the mapping file.
        /// Second index selects the dimension where 0 represents the lattitude and 1 represents the longitude.
        /// </summary>
        public double[][] LatLong { get; set; }
    }

    /// <summary>
    /// Class defining the extension to write details in a human readable format into a file stream.
    /// </summary>
    public static class SCADAIdentificationDetailsExtensions
    {
        /// <summary>
        /// Writes the details into a human readable format.
        /// </summary>
        /// <param name="details">Details to be written out.</param>
        /// <returns>Formatted string to be written out.</returns>
        public static StringBuilder WriteToFile(this SCADAIdentificationDetails details)
        {
            // Builds the report text returned to the caller; the caller is responsible for writing
            // it to a file.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Computation ID: {details.ComputationID}");
            // Only the short time of the alarm is written, so the date does not appear in the
            // report body.
            sb.AppendLine($"Timestamp: {details.AlarmTime.ToShortTimeString()}");
            sb.AppendLine($"SCADA Results");
            sb.AppendLine($"Mode Frequency: {details.Frequency}");
            // A null Rank writes the header lines with no unit lines rather than failing.
            foreach (SCADARankDetails de in details.Rank ?? Array.Empty<SCADARankDetails>())
            {
                // Latitude and longitude come straight from each rank entry; the adapter sets both
                // to 0 for every unit.
                sb.AppendLine($"Station Name: {de.Substation}, Generator ID: {de.Line}, Location: {de.Lattitude} {de.Longitude}, MW-Index: {de.MWIndex}, MVAR-Index: {de.MVARIndex}");
            }

            // A trailing blank line separates this block from any text appended after it.
            sb.AppendLine();
            return sb;
        }
    }
}
