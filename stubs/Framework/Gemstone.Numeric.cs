// Stand-in for the Gemstone numeric library (namespaces Gemstone.Numeric, Gemstone.Numeric.Analysis,
// Gemstone.Numeric.Interpolation, Gemstone.Numeric.UnitExtensions) and the Gemstone units
// (namespace Gemstone.Units); statistics, transforms and PCHIP hand on to MathNet.Numerics.
// Not the library's own code.
using System.Numerics;
using Gemstone.Units;
using MathNet.Numerics.Interpolation;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.Statistics;

namespace Gemstone.Numeric
{
    /// <summary>
    /// A matrix stored as rows.
    /// </summary>
    public class Matrix<T> where T : INumber<T>
    {
        private readonly T[][] m_rows;

        public Matrix(int rows, int columns, T value) =>
            m_rows = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat(value, columns).ToArray()).ToArray();

        /// <summary>
        /// Creates a matrix of <paramref name="columns"/> columns from <paramref name="values"/> taken row by row.
        /// </summary>
        public Matrix(T[] values, int columns) =>
            m_rows = values.Chunk(columns).ToArray();

        public Matrix(T[][] rows) =>
            m_rows = rows.Select(row => row.ToArray()).ToArray();

        public int NRows => m_rows.Length;

        public int NColumns => m_rows.Length == 0 ? 0 : m_rows[0].Length;

        /// <summary>
        /// Gets the row itself, so writing to it writes to the matrix.
        /// </summary>
        public T[] this[int row] => m_rows[row];

        public T[] ColumnSums => Enumerable.Range(0, NColumns).Select(column => Sum(GetColumnEnumerable(column))).ToArray();

        public T[] RowSums => m_rows.Select(Sum).ToArray();

        public IEnumerable<T> GetColumnEnumerable(int column) => m_rows.Select(row => row[column]);

        public T[] GetColumn(int column) => GetColumnEnumerable(column).ToArray();

        public Matrix<T> GetSubmatrix(int row, int column, int rowCount, int columnCount) =>
            new(m_rows.Skip(row).Take(rowCount).Select(values => values.Skip(column).Take(columnCount).ToArray()).ToArray());

        /// <summary>
        /// Writes <paramref name="matrix"/> into this one with its first element at (<paramref name="row"/>, <paramref name="column"/>).
        /// </summary>
        public void ReplaceSubmatrix(Matrix<T> matrix, int row, int column)
        {
            for (int i = 0; i < matrix.NRows; i++)
                Array.Copy(matrix.m_rows[i], 0, m_rows[row + i], column, matrix.NColumns);
        }

        public Matrix<T> TransformByValue(Func<T, T> transform) =>
            new(m_rows.Select(row => row.Select(transform).ToArray()).ToArray());

        /// <summary>
        /// Replaces each column by the transform of its values and index.
        /// </summary>
        public Matrix<T> TransformByColumn(Func<T[], int, T[]> transform)
        {
            T[][] columns = Enumerable.Range(0, NColumns).Select(column => transform(GetColumn(column), column)).ToArray();
            return new Matrix<T>(Enumerable.Range(0, NRows).Select(row => columns.Select(column => column[row]).ToArray()).ToArray());
        }

        public static Matrix<T> operator -(Matrix<T> left, Matrix<T> right) =>
            new(left.m_rows.Select((row, i) => row.Select((value, j) => value - right.m_rows[i][j]).ToArray()).ToArray());

        private static T Sum(IEnumerable<T> values) => values.Aggregate(T.Zero, (sum, value) => sum + value);
    }
}

namespace Gemstone.Numeric.Analysis
{
    /// <summary>
    /// Statistics that pass over NaN values.
    /// </summary>
    public static class NumericAnalysisExtensions
    {
        /// <summary>
        /// Returns the median; NaN values are left out when <paramref name="ignoreNaN"/> is set, and
        /// otherwise make the median NaN.
        /// </summary>
        public static double NaNAwareMedian(this IEnumerable<double> source, bool ignoreNaN)
        {
            double[] values = source.ToArray();

            if (!ignoreNaN && values.Any(double.IsNaN))
                return double.NaN;

            return values.Where(value => !double.IsNaN(value)).Median();
        }

        /// <summary>
        /// Returns the standard deviation of a population, or of a sample when <paramref name="sample"/> is set.
        /// </summary>
        public static double StandardDeviation(this IEnumerable<double> source, bool sample) =>
            sample ? source.StandardDeviation() : source.PopulationStandardDeviation();
    }

    /// <summary>
    /// Curve fitting.
    /// </summary>
    public static class CurveFit
    {
        /// <summary>
        /// Fits y = a·x + b by least squares.
        /// </summary>
        public static void LeastSquares(double[] y, double[] x, out double a, out double b) =>
            (b, a) = MathNet.Numerics.Fit.Line(x, y);
    }

    /// <summary>
    /// Variational mode decomposition: splits a signal into band-limited modes around center
    /// frequencies found by alternating updates in the Fourier domain.
    /// </summary>
    public static class VariableModeDecomposition
    {
        /// <summary>
        /// Decomposes <paramref name="signal"/> into <paramref name="modeCount"/> modes with bandwidth
        /// penalty <paramref name="alpha"/>, in at most <paramref name="maxIterations"/> iterations.
        /// </summary>
        /// <returns>One row per sample and one column per mode, by falling center frequency (the last the slowest).</returns>
        public static Numeric.Matrix<double> vmd(IEnumerable<double> signal, int maxIterations, int modeCount, double alpha)
        {
            double[] values = signal.ToArray();
            int length = values.Length, half = length / 2;

            // Mirror the signal at both ends to limit boundary effects
            double[] mirrored = [.. values.Take(half).Reverse(), .. values, .. values.Skip(half).Reverse()];
            int count = mirrored.Length;
            double[] frequencies = Enumerable.Range(1, count).Select(i => (double)i / count - 0.5D - 1.0D / count).ToArray();

            Complex[] spectrum = mirrored.Select(value => new Complex(value, 0.0D)).ToArray();
            Fourier.Forward(spectrum, FourierOptions.Matlab);
            Complex[] shifted = Shift(spectrum, count / 2);

            for (int i = 0; i < count / 2; i++)
                shifted[i] = Complex.Zero;

            Complex[][] modes = Enumerable.Range(0, modeCount).Select(_ => new Complex[count]).ToArray();
            double[] centers = Enumerable.Range(0, modeCount).Select(k => 0.5D / modeCount * k).ToArray();

            for (int iteration = 0; iteration < maxIterations; iteration++)
            {
                double change = 0.0D;

                for (int k = 0; k < modeCount; k++)
                {
                    Complex[] previous = modes[k];
                    Complex[] mode = new Complex[count];
                    double power = 0.0D, weighted = 0.0D;

                    for (int i = 0; i < count; i++)
                    {
                        Complex others = Complex.Zero;

                        for (int j = 0; j < modeCount; j++)
                            others += j == k ? Complex.Zero : modes[j][i];

                        mode[i] = (shifted[i] - others) / (1.0D + alpha * Math.Pow(frequencies[i] - centers[k], 2));

                        if (i >= count / 2)
                        {
                            double magnitude = mode[i].Magnitude * mode[i].Magnitude;
                            power += magnitude;
                            weighted += frequencies[i] * magnitude;
                        }
                    }

                    modes[k] = mode;
                    centers[k] = power > 0.0D ? weighted / power : centers[k];
                    double norm = previous.Sum(value => value.Magnitude * value.Magnitude);
                    change += norm > 0.0D ? mode.Zip(previous, (a, b) => (a - b).Magnitude * (a - b).Magnitude).Sum() / norm : 1.0D;
                }

                if (change < 1e-7D)
                    break;
            }

            // Rebuild each mode's full spectrum from its positive half and return to the time domain
            double[][] signals = modes.Select(mode =>
            {
                Complex[] full = new Complex[count];

                for (int i = count / 2; i < count; i++)
                {
                    full[i] = mode[i];
                    full[count - i] = Complex.Conjugate(mode[i]);
                }

                full[0] = Complex.Conjugate(full[count - 1]);
                Complex[] time = Shift(full, count - count / 2);
                Fourier.Inverse(time, FourierOptions.Matlab);
                return time.Skip(half).Take(length).Select(value => value.Real).ToArray();
            }).ToArray();

            int[] order = Enumerable.Range(0, modeCount).OrderByDescending(k => centers[k]).ToArray();
            return new Numeric.Matrix<double>(Enumerable.Range(0, length).Select(i => order.Select(k => signals[k][i]).ToArray()).ToArray());
        }

        private static Complex[] Shift(Complex[] values, int offset) =>
            values.Select((_, i) => values[(i + offset) % values.Length]).ToArray();
    }
}

namespace Gemstone.Numeric.Interpolation
{
    /// <summary>
    /// Piecewise cubic Hermite interpolation.
    /// </summary>
    public static class Pchip
    {
        /// <summary>
        /// Interpolates the points (<paramref name="x"/>, <paramref name="y"/>) at <paramref name="xi"/>.
        /// </summary>
        public static double[] Interp1(double[] x, double[] y, double[] xi)
        {
            CubicSpline spline = CubicSpline.InterpolatePchipSorted(x, y);
            return xi.Select(spline.Interpolate).ToArray();
        }
    }
}

namespace Gemstone.Numeric.UnitExtensions
{
    /// <summary>
    /// Extensions of units.
    /// </summary>
    public static class UnitExtensions
    {
        /// <summary>
        /// Removes the jumps of a full turn between consecutive angles.
        /// </summary>
        public static IEnumerable<Angle> Unwrap(this IEnumerable<Angle> angles)
        {
            double offset = 0.0D, previous = double.NaN;

            foreach (Angle angle in angles)
            {
                if (!double.IsNaN(previous) && !double.IsNaN(angle.Radians))
                    offset -= 2.0D * Math.PI * Math.Round((angle.Radians - previous) / (2.0D * Math.PI));

                if (!double.IsNaN(angle.Radians))
                    previous = angle.Radians;

                yield return new Angle(angle.Radians + offset);
            }
        }
    }
}

namespace Gemstone.Units
{
    /// <summary>
    /// An angle in radians.
    /// </summary>
    public readonly record struct Angle(double Radians)
    {
        public static Angle FromDegrees(double degrees) => new(degrees * Math.PI / 180.0D);

        public double ToDegrees() => Radians * 180.0D / Math.PI;
    }
}
