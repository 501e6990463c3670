using System.Text;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Magnitude information for a specific line.
    /// </summary>
    public class MagnitudeInfo : EMSName
    {
        /// <summary>
        /// The magnitude of the specified line.
        /// </summary>
        public double Magnitude { get; set; }
    }

    /// <summary>
    /// Extensions for magnitude information.
    /// </summary>
    public static class MagnitudeInfoExtension
    {
        /// <summary>
        /// Writes all of the magnitude infos for an oscillation to a file.
        /// </summary>
        /// <param name="infos">the actual magnitude infos.</param>
        /// <param name="unit">the unit to write in the correct spot.</param>
        /// <returns>a formatted string</returns>
        public static string WriteToFile(this MagnitudeInfo[] infos, string unit = "MW")
        {
            // Writes one header plus one row per entry in input order. A null array throws.
            StringBuilder result = new StringBuilder();
            result.AppendFormat("Substation_LineID,{0}", unit);
            result.AppendLine();
            foreach (MagnitudeInfo info in infos)
            {
                result.AppendLine(info.WriteToFile());
            }

            return result.ToString();
        }
        /// <summary>
        /// Writes magnitude info to file.
        /// </summary>
        /// <param name="info">the magnitude info.</param>
        /// <returns>a formatted string</returns>
        public static string WriteToFile(this MagnitudeInfo info)
        {
            // Substation and line are joined by a double underscore, matching the line keys in the
            // computation report. Magnitude is written in scientific notation with 3 decimals.
            return $"{info.Substation}__{info.Line},{info.Magnitude:E3}";
        }
    }
}
