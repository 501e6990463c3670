using System;
using System.Collections.Generic;
using System.Linq;

using Gemstone.Numeric.Interpolation;
using Gemstone.Numeric.Analysis;

namespace OscillationSourceLocationAdapters.Functions
{
    /// <summary>
    /// Clean time series data for processing.
    /// </summary>
    public static class DataCleaning
    {
        /// <summary>
        /// Drop the given fraction of values with the largest absolute value to extract only the "non-outlier."
        /// <br/><br/>
        /// Then compute the median and standard deviation of that portion, and assume it's within 6-sigma. Remove any elements past the threshold.
        /// </summary>
        /// <param name="data">the data to clean.</param>
        /// <param name="threshold">the fraction [0,1) of largest values left out of the statistics.</param>
        /// <returns>an array with the cleaned data (NaN at any location that was invalid.)</returns>
        public static IEnumerable<double> RemoveOutliers(IEnumerable<double> data, double threshold = .05)
        {
            double[] values = data as double[] ?? data.ToArray();
            // E.g. 100 values at threshold 0.05 drop the 5 largest by magnitude from the
            // statistics only.
            int indexBuffer = (int)Math.Floor(values.Length * threshold);
            // Trimming is by absolute value, so large negative outliers are excluded too.
            double[] bufferedValues = values.OrderByDescending(v => Math.Abs(v)).Skip(indexBuffer).ToArray();
            double median = bufferedValues.NaNAwareMedian(false);
            double std = bufferedValues.StandardDeviation(false);
            // Bounds are centred on the median, not the mean, at six standard deviations of the
            // trimmed set.
            double min = median - 6 * std;
            double max = median + 6 * std;
            
            // Output keeps the input length, with out-of-range values replaced by NaN and the rest
            // unchanged. A NaN input compares false on both bounds and passes through as NaN.
            return values.Select(v => v < min || v > max ? double.NaN : v);
        }

        /// <summary>
        /// Gets just the portion between the start and end times.
        /// </summary>
        /// <param name="Tstart">the first time index (in seconds).</param>
        /// <param name="Tend">the last time index (in seconds).</param>
        /// <param name="data">the data.</param>
        /// <param name="fs">Sample rate (in fps).</param>
        /// <returns>the cut period.</returns>
        public static IEnumerable<double> CutPeriod(double Tstart, double Tend, IEnumerable<double> data, double fs)
        {
            // Start rounds down and end rounds up, so the window covers both edges, e.g. fs 30, 1
            // to 2 s gives indices 30 to 60 inclusive, 31 samples.
            int startIndex = (int)Math.Floor(fs * Tstart);
            int endIndex = (int)Math.Ceiling(fs * Tend) + 1;
            // A window past the end of the data just yields fewer samples, with no error.
            return data.Skip(startIndex).Take(endIndex - startIndex);
        }

        /// <summary>
        /// Interpolates the NaN values in a given table.
        /// </summary>
        /// <param name="data">the array of doubles.</param>
        /// <returns>the interpolated values.</returns>
        public static IEnumerable<double> InterpolateNaN(IEnumerable<double> data)
        {
            List<int> NaNIndices = data.Select((v, i) => (v, i)).Where(v => double.IsNaN(v.v)).Select(v => v.i).ToList();
            // Data that is all NaN or has no NaN is returned unchanged, since there is nothing to
            // interpolate from or fill.
            if (NaNIndices.Count() == data.Count() || NaNIndices.Count() == 0)
            {
                return data;
            }

            // PCHIP is fitted on sample indices as x, so samples are assumed evenly spaced. The
            // data is enumerated several times, so a lazy source must give the same values each
            // time.
            double[] estimates = Pchip.Interp1(data.Select((v, i) => (v, i)).Where(v => !double.IsNaN(v.v)).Select(v => (double)v.i).ToArray(), data.Where((v, i) => !double.IsNaN(v)).ToArray(), NaNIndices.Select(v => (double)v).ToArray());
            return data.Select((v, i) =>
            {
                if (!double.IsNaN(v))
                {
                    return v;
                }
                else
                {
                    // estimates lines up with NaNIndices by position, so each NaN's position in
                    // that list selects its estimate.
                    int idx = NaNIndices.FindIndex(n => n == i);
                    if (idx < 0)
                    {
                        return double.NaN;
                    }

                    return estimates[idx];
                }
            });
        }
    }
}
