using System;
using System.Text;
using Gemstone.Data.Model;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Details obtained from the identification step.
    /// </summary>
    [EventType("DEFIdentification")]
    public class IdentificationDetails : IEventType
    {
        /// <summary>
        /// The rank from the complex dissipating energy flow method.
        /// </summary>
        public RankDetails Rank_CDEF { get; set; }

        /// <summary>
        /// The rank from the cross power-spectrum density method.
        /// </summary>
        public RankDetails Rank_CPSD { get; set; }

        /// <summary>
        /// The frequency currently.
        /// </summary>
        public double Frequency { get; set; }

        /// <summary>
        /// The real time associated with the alarm start.
        /// </summary>
        public DateTime AlarmTime { get; set; }

        /// <summary>
        /// The lattitude and longitude of the location information of all generators.
        /// </summary>
        public double[][] LatLong { get; set; }

        /// <summary>
        /// The id of the computation.
        /// </summary>
        public Guid ComputationID { get; set; }
    }
    /// <summary>
    /// Extensions for identification details.
    /// </summary>
    public static class IdentificationDetailsExtensions
    {
        /// <summary>
        /// Writes identification details to the file as a ranked list.
        /// </summary>
        /// <param name="details">the details.</param>
        /// <returns>a string that can be written to a file.</returns>
        public static string WriteToFile(this IdentificationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("~~~DE pattern recognition results ~~~");
            // Each ranking is written only if present, so either method section may be absent.
            if (details.Rank_CDEF is not null)
            {
                result.Append("CDEF method: ");
                result.Append(details.Rank_CDEF.WriteToFile());
                result.AppendLine();
            }

            if (details.Rank_CPSD != null)
            {
                result.Append("CPSD method: ");
                result.Append(details.Rank_CPSD.WriteToFile());
                result.AppendLine();
            }
            // A closing blank line is always written, even when neither ranking exists.
            result.AppendLine();
            return result.ToString();
        }
    }
}
