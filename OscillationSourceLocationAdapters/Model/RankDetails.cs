using System.Linq;
using System.Text;

namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// Details for one substation being ranked.
    /// </summary>
    public class RankDetails
    {
        /// <summary>
        /// The finalized likelihood.
        /// </summary>
        public double Probability { get; set; }

        /// <summary>
        /// Area identified.
        /// </summary>
        public string Area { get; set; }

        /// <summary>
        /// The name of the cluster.
        /// </summary>
        public string Station { get; set; }

        /// <summary>
        /// The unit identified.
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// The message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The number of substations identified.
        /// </summary>
        public int NumberOfSubstations { get; set; }

        /// <summary>
        /// The maximum rank.
        /// </summary>
        public double MaxRank { get; set; }
    }
    /// <summary>
    /// extension for rank details.
    /// </summary>
    public static class RankDetailsExtension
    {
        /// <summary>
        /// The rank details to file.
        /// </summary>
        /// <param name="details">the details.</param>
        /// <returns>a string to write.</returns>
        public static string WriteToFile(this RankDetails details)
        {
            StringBuilder result = new StringBuilder();
            // A positive substation count prints the full source line; otherwise only Message is
            // written, which may be empty.
            if (details.NumberOfSubstations > 0)
            {
                // The probability is scaled by 100, so 0.87 prints as "87", and the literal sign
                // follows.
                result.AppendFormat("Source: Area={0} (confidence={1:#0} %)", details.Area, details.Probability * 100);
                if (!string.IsNullOrWhiteSpace(details.Station))
                {
                    result.AppendFormat(" Station={0} ", details.Station);
                }

                if (!string.IsNullOrWhiteSpace(details.Unit))
                {
                    result.AppendFormat(" Unit={0} ", details.Unit);
                }

                if (!string.IsNullOrWhiteSpace(details.Message))
                {
                    result.AppendFormat(" {0} ", details.Message);
                }

                result.AppendLine();
                // The correlation line is only written in the ranked case, on its own indented
                // line.
                result.AppendFormat("     Correlation between DE and DEtemplate with the highest rank is:  {0:F3}", details.MaxRank);
            }
            else
            {
                result.Append(details.Message);
            }

            return result.ToString();
        }
    }
}
