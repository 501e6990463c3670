using Gemstone.Numeric;
using Gemstone.Numeric.Analysis;
using Gemstone.Numeric.UnitExtensions;
using Gemstone.Units;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;



namespace OscillationSourceLocationAdapters.Functions
{
    /// <summary>
    /// This class is responsible for cleaning the PMU measurements.
    /// </summary>
    public class PMUCleaning
    {
        // Logger for logging messages
        private Action<string> m_logger;

        // The callback function to save the matrix for debugging.
        private Action<Matrix<double>, string> m_matrixLog;

        //Constructor
        public PMUCleaning(Action<string> log = null, Action<Matrix<double>, string> save = null) 
        {
            if (log == null)
                m_logger = (s) => { };
            else
                m_logger = log;


            if (save == null)
                m_matrixLog = (m, s) => { };
            else
                m_matrixLog = save;
        }
        /// <summary>
        /// Cleans the PMU measurements by removing outliers and filling in missing values.
        /// </summary>
        /// <param name="Vm">Voltage magnitudes.</param>
        /// <param name="Va">Voltage angles.</param>
        /// <param name="Im">Current magnitudes.</param>
        /// <param name="Ia">Current angles.</param>
        /// <param name="f">Frequency values.</param>
        /// <param name="samplingFrequency">Sampling frequency of the PMU data.</param>
        /// <param name="CleanOutlier">Flag to determine if outliers should be removed.</param>
        /// <returns>Returns the status of data quality after cleaning.</returns>
        public DataStatus PMUDataCleaning(ref double[] Vm, ref double[] Va, ref double[] Im, ref double[] Ia, ref double[] f, int samplingFrequency, bool CleanOutlier)
        {
            DataStatus condition = DataStatus.Success;

            m_logger("Start clearning Vm, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            // The single array is wrapped as one column, so PMU_Cleaning takes its one-column path
            // and its flatness check applies.
            Vm = PMU_Cleaning(
                new Matrix<double>(Vm, 1),
                0.5, 100, 2, samplingFrequency, CleanOutlier, out DataStatus temp_condition).GetColumn(0);
            // BadData is sticky: once any quantity reports it, the combined result stays BadData.
            // SuspectData is never produced here.
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Va, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            Va = PMU_Cleaning(
                new Matrix<double>(Va.Select(a => Angle.FromDegrees(a)).Unwrap().Select(a => a.ToDegrees()).ToArray(), 1), 
                0.5, 1, 0.05, samplingFrequency, CleanOutlier, out temp_condition).GetColumn(0);
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Im, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            Im = PMU_Cleaning(
                new Matrix<double>(Im, 1),
                0.5, 3, 0.05, samplingFrequency, CleanOutlier, out temp_condition).GetColumn(0);
            if(temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Ia, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            Ia = PMU_Cleaning(
                new Matrix<double>(Ia.Select(a => Angle.FromDegrees(a)).Unwrap().Select(a => a.ToDegrees()).ToArray(), 1),
                0.5, 1, 0.05, samplingFrequency, CleanOutlier, out temp_condition).GetColumn(0);
            if(temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;


            m_logger("Start clearning f, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            f = PMU_Cleaning(
                new Matrix<double>(f, 1),
                0.5, 48, 0.00005, samplingFrequency, CleanOutlier,out temp_condition).GetColumn(0);
            m_logger("End clearning f, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;


            return condition;
        }

        /// <summary>
        /// Cleans the PMU measurements by removing outliers and filling in missing values.
        /// </summary>
        public DataStatus PMUDataCleaning(ref Matrix<double> Vm, ref Matrix<double> Va, ref Matrix<double> Im, ref Matrix<double> Ia, ref Matrix<double> Fbus, int samplingFrequency, bool CleanOutlier)
        {
            DataStatus condition = DataStatus.Success;

            // Find the median magnitude of every column (PMU)
            double[] medianMagnitude = new double[Im.NColumns];
            // NaNAwareMedian is called with true, the same flag used throughout this class. The
            // column medians are gathered so that each current channel can be compared with the
            // typical level across all PMUs.
            for (int i = 0; i < Im.NColumns; i++)
            {
                medianMagnitude[i] = Im.GetColumnEnumerable(i).NaNAwareMedian(true);
            }
            double medianOfMedians = medianMagnitude.NaNAwareMedian(true);
            // if the mediam of one column (PMU) is 100x larege than the median of medians, set this column to NaN
            Im = Im.TransformByColumn((d, i) =>
            {
                // A channel whose median current is more than 100 times the median of medians is
                // cleared to NaN before cleaning, which then treats it as unusable.
                if(medianMagnitude[i]/ medianOfMedians > 100)
                    return d.Select(_ => Double.NaN).ToArray();
                else
                    return d;
            });
            m_logger("Start clearning Vm, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            m_matrixLog(Vm, "BeforeClean_Vm-" + DateTime.Now.ToString("HH.mm.ss.fff") + ".txt");
            // Im is screened against the median of medians above, before any cleaning, so the
            // ratio is taken on raw current values.
            Vm = PMU_Cleaning(
                Vm,
                0.5, 100, 2, samplingFrequency, CleanOutlier, out DataStatus temp_condition);
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Va, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            m_matrixLog(Va, "BeforeClean_Va-" + DateTime.Now.ToString("HH.mm.ss.fff") + ".txt");
            Va = PMU_Cleaning(
                Va.TransformByColumn((col, _) => col.Select(b => Angle.FromDegrees(b)).Unwrap().Select(c => c.ToDegrees()).ToArray()),
                0.5, 1, 0.05, samplingFrequency, CleanOutlier, out temp_condition);
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Im, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            m_matrixLog(Im, "BeforeClean_Im-" + DateTime.Now.ToString("HH.mm.ss.fff") + ".txt");
            Im = PMU_Cleaning(
                Im,
                0.5, 3, 0.05, samplingFrequency, CleanOutlier, out temp_condition);
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            m_logger("Start clearning Ia, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            m_matrixLog(Ia, "BeforeClean_Ia-" + DateTime.Now.ToString("HH.mm.ss.fff") + ".txt");
            Ia = PMU_Cleaning(
                Ia.TransformByColumn((col, _) => col.Select(b => Angle.FromDegrees(b)).Unwrap().Select(c => c.ToDegrees()).ToArray()),
                0.5, 1, 0.05, samplingFrequency, CleanOutlier, out temp_condition);
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;


            m_logger("Start clearning Fbus, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            m_matrixLog(Fbus, "BeforeClean_Fbus-" + DateTime.Now.ToString("HH.mm.ss.fff") + ".txt");
            Fbus = PMU_Cleaning(
                Fbus,
                0.5, 48, 0.00005, samplingFrequency, CleanOutlier, out temp_condition);
            m_logger("End clearning Fbus, time=" + DateTime.Now.ToString("HH:mm:ss.fff"));
            if (temp_condition == DataStatus.BadData || condition == DataStatus.BadData) condition = DataStatus.BadData;

            return condition;
        }

        /// <summary>
        /// Cleans the PMU measurements by removing outliers and filling in missing values.
        /// </summary>
        /// <param name="data">Matrix of measurements.</param>
        /// <param name="TNaN">Threshold for the number of NaN values.</param>
        /// <param name="epsilon1">First threshold for outliers.</param>
        /// <param name="epsilon2">Second threshold for outliers.</param>
        /// <param name="samplingFrequncy">Sampling frequency of the PMU data.</param>
        /// <param name="cleanOutlier">Flag to determine if outliers should be removed.</param>
        /// <param name="condition">Reference to store the cleaning status.</param>
        /// <returns>A cleaned matrix of measurements.</returns>
        private static Matrix<double> PMU_Cleaning(Matrix<double> data, double TNaN, double epsilon1, double epsilon2,int samplingFrequncy, bool cleanOutlier, out DataStatus condition)
        {
            condition = DataStatus.Success;

            int nColumns = data.NColumns;
            int nSamples = data.NRows;
            try
            {

                // Each stage below replaces tempData with the result of a column transform; on the
                // early return, the caller gets back the original input matrix, not the partly
                // cleaned one.
                Matrix<double> tempData = data;
                // Set columns with too many near-zero or near-median values to NaN
                tempData = tempData.TransformByColumn((d, _) =>
                {
                    double median = d.NaNAwareMedian(true);
                    // A column is dropped when more than TNaN of its samples are near zero or near
                    // its own median. With TNaN 0.5 and 1000 rows, that means 501 or more such
                    // samples.
                    if (d.Count(p => Math.Abs(p) < epsilon1) > TNaN * nSamples || d.Count(p => Math.Abs(p - median) < epsilon2) > TNaN * nSamples)
                        return d.Select(_ => double.NaN).ToArray();
                    return d;
                });
                // If any value is near 0, set it to NaN
                tempData = tempData.TransformByValue(v => Math.Abs(v) < 0.000001 ? double.NaN : v);
                // If too many values of a column are NaN, set the column to a small value
                tempData = tempData.TransformByColumn((col, _) => col.Count(v => double.IsNaN(v)) > TNaN * nSamples ? col.Select(_ => 0.00000001).ToArray() : col);

                // The flatness check runs only for a single column. A column already set to the
                // 1e-8 constant has min equal to max here, so it is reported as BadData.
                if (nColumns == 1) // With only one PMU case
                {

                    // Min and Max return NaN if any value is NaN, and the comparison below is then
                    // false. So a single column that still has gaps is not judged flat.
                    double min = tempData.GetColumn(0).Min();
                    double max = tempData.GetColumn(0).Max();
                    if (Math.Abs(min - max) < 0.00005)
                    {
                        condition = DataStatus.BadData;
                        return data;
                    }
                }

                if (cleanOutlier)
                {
                    tempData = tempData.TransformByColumn((d, _) => DataCleaning.RemoveOutliers(d).ToArray());
                }

                // replace NaN at the start of each column with a linear fit of the next 2*samplingFrequency valid points
                tempData = tempData.TransformByColumn((d, _) => {
                    // A column whose first sample is valid has no leading gap, so it is returned
                    // unchanged.
                    if (!double.IsNaN(d.First()))
                        return d;
                    // The pairs are (value, index), and LeastSquares receives the values as the
                    // first array and the indices as the second. The fit uses up to
                    // 2*samplingFrequncy valid samples, counted from the start.
                    var validPoints = d
                        .Select((v, i) => new Tuple<double, double>(v, i))
                         .Where(v => !double.IsNaN(v.Item1))
                         .Take(2 * samplingFrequncy);
                    CurveFit.LeastSquares(validPoints.Select(v => v.Item1).ToArray(), validPoints.Select(v => v.Item2).ToArray(), out double a, out double b);
                    // n is the index of the last leading NaN. With three leading NaNs, n is 2 and
                    // indices 0 to 2 are replaced with a*i + b.
                    int n = d.TakeWhile(v => double.IsNaN(v)).Count() - 1;
                    return d.Select((v, i) => i <= n ? a * i + b : v).ToArray();
                });

                // replace NaN at the end of each column with a linear fit of the last 2*samplingFrequency valid points
                tempData = tempData.TransformByColumn((d, _) => {
                    if (!double.IsNaN(d.Last()))
                        return d;
                    // Indices here count backwards from the last sample, so the fit and the fill
                    // use the distance from the end of the column.
                    var validPoints = d
                        .Reverse()
                        .Select((v, i) => new Tuple<double, double>(v, i))
                        .Where(v => !double.IsNaN(v.Item1))
                        .Take(2 * samplingFrequncy);
                    CurveFit.LeastSquares(validPoints.Select(v => v.Item1).ToArray(), validPoints.Select(v => v.Item2).ToArray(), out double a, out double b);
                    int n = d.Reverse().TakeWhile(v => double.IsNaN(v)).Count() - 1; 
                    // d.Count() - i - 1 is the distance from the end. With 100 samples, index 99
                    // has distance 0 and is filled with b.
                    return d.Select((v, i) => d.Count() - i - 1 <= n ? a * (d.Count() - i - 1) + b : v).ToArray();
                });
                // Interpolate nan value
                tempData = tempData.TransformByColumn((d, i) => {
                    // A column that is still all NaN here gets 0.0001, so InterpolateNaN is only
                    // called when at least one valid value exists.
                    if (!d.Any(v => !double.IsNaN(v)))
                        return d.Select(v => 0.0001).ToArray(); //If every value are NaN, fill them all with a very small value
                    return DataCleaning.InterpolateNaN(d).ToArray();
                });

                return tempData;
            }
            finally { }
        }

    }
}
