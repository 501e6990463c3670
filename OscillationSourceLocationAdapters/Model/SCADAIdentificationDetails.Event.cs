using System;
using System.Linq;
using System.Text;
using Gemstone.Data.Model;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// SCADA details.
    /// </summary>
    [EventType("DEFSCADAIdentification")]
    public partial class SCADAIdentificationDetails : IEventType
    {
        /// <summary>
        /// Ranking from the SCADA algorithm.
        /// </summary>
        public SCADARankDetails[] Rank { get; set; }

        /// <summary>
        /// The frequency.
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
    /// Rank details from the SCADA algorithm.
    /// </summary>
    public class SCADARankDetails:EMSName
    {
        /// <summary>
        /// The MW index of the particular unit/substation.
        /// </summary>
        public double MWIndex { get; set; }

        /// <summary>
        /// The MVAR deviation index.
        /// </summary>
        public double MVARIndex { get; set; }
    }
    /// <summary>
    /// Extensions for the SCADA identification details.
    /// </summary>
    public static class SCADAIdentificationDetailsExtensions
    {
        /// <summary>
        /// writes identification details to a file as delimiited format.
        /// </summary>
        /// <param name="details">the details.</param>
        /// <returns>written details as a string.</returns>
        public static string WriteToFile(this SCADAIdentificationDetails details)
        {
            StringBuilder result = new StringBuilder();
            result.AppendLine("~~~SCADA pattern recognition results ~~~");
            // With a null Rank only the title and a blank line are written.
            if (details.Rank != null)
            {
                result.AppendLine("No,Station,Unit,MW_index,MVAR_index");
                // Rows are numbered from 1 in array order, so the order of Rank is the ranking
                // shown.
                for (int i = 0; i < details.Rank.Length; i++)
                {
                    // Line is written under the Unit column.
                    result.AppendLine($"{i + 1},{details.Rank[i].Substation},{details.Rank[i].Line},{details.Rank[i].MWIndex.ToString("F3")},{details.Rank[i].MVARIndex.ToString("F3")}");
                }

                result.AppendLine();
            }
            result.AppendLine();
            return result.ToString();
        }
    }
}
