namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// A generator name as a substation + line combination.
    /// </summary>
    public class EMSName
    {
        /// <summary>
        /// The substation.
        /// </summary>
        public string Substation { get; set; }

        /// <summary>
        /// The line.
        /// </summary>
        public string Line { get; set; }
        /// <summary>
        /// The lattitude of the line (optional, NaN if not user provided.
        /// </summary>
        public double Lattitude { get; set; }
        /// <summary>
        /// The longitude of the line. (optional, NaN if not user provided).
        /// </summary>
        public double Longitude { get; set; }
    }
}
