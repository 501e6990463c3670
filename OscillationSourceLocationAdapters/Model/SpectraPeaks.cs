namespace OscillationSourceLocationAdapters.Model
{
    /// <summary>
    /// The top energy peaks in a system.
    /// </summary>
    public class SpectraPeaks
    {
        /// <summary>
        /// The energy magnitudes of the peaks.
        /// </summary>
        public double[] Energy_pu { get; set; }

        /// <summary>
        /// The frequency associated with the energy.
        /// </summary>
        public double[] Frequency_Hz { get; set; }
    }
}
