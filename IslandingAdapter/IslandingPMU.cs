using Gemstone;
using Gemstone.Collections;
using Gemstone.Collections.CollectionExtensions;
using Gemstone.Timeseries;

namespace IslandingAdapter;

/// <summary>
/// Follows one device's voltage angle and frequency and checks whether it still holds with a reference.
/// </summary>
public class IslandingPMU
{
    #region [ Members ]

    private readonly int m_framesPerSecond;
    private readonly int m_angleSpanFrames;
    private readonly int m_frequencyThresholdFrames;
    private readonly int m_angleThresholdFrames;
    private readonly RollingWindow<double> m_frequency;
    private readonly RollingWindow<double> m_angle;
    private double m_voltage = double.NaN;

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="IslandingPMU"/>.
    /// </summary>
    /// <param name="framesPerSecond">Frames per second of the data.</param>
    /// <param name="angleDifferenceTimeSpan">Time span, in seconds, over which the change of an angle difference is taken.</param>
    /// <param name="deltaFrequencyThresholdTime">Time, in seconds, the frequency difference must exceed its threshold to lose compliance.</param>
    /// <param name="deltaAngleThresholdTime">Time, in seconds, the angle difference change must exceed its threshold to lose compliance.</param>
    public IslandingPMU(int framesPerSecond, double angleDifferenceTimeSpan, double deltaFrequencyThresholdTime, double deltaAngleThresholdTime)
    {
        m_framesPerSecond = framesPerSecond;
        m_angleSpanFrames = (int)Math.Round(framesPerSecond * angleDifferenceTimeSpan);
        m_frequencyThresholdFrames = (int)Math.Ceiling(framesPerSecond * deltaFrequencyThresholdTime);
        m_angleThresholdFrames = (int)Math.Ceiling(framesPerSecond * deltaAngleThresholdTime);

        // The frequency history has the size of the adapter's reference window, so both line up.
        m_frequency = new RollingWindow<double>(m_frequencyThresholdFrames + 10);
        m_angle = new RollingWindow<double>(m_angleSpanFrames + m_angleThresholdFrames + 2);
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Gets or sets the voltages and frequencies of the device.
    /// </summary>
    public IslandingDetection.VFSet Measurements { get; set; } = new();

    /// <summary>
    /// Gets or sets the frequency difference to the reference, in Hz, above which the device drifts away.
    /// </summary>
    public double DeltaFrequencyThreshold { get; set; }

    /// <summary>
    /// Gets or sets the change of angle difference, in degrees, above which the device drifts away.
    /// </summary>
    public double DeltaPhaseThreshold { get; set; }

    public double MinFrequency { get; set; }

    public double MaxFrequency { get; set; }

    public double MinVoltage { get; set; }

    public double MaxVoltage { get; set; }

    /// <summary>
    /// Gets or sets the number of identification passes that this device held with the reference.
    /// </summary>
    public int Island { get; set; }

    /// <summary>
    /// Gets or sets whether the last check had usable data.
    /// </summary>
    public bool IsValidResult { get; set; }

    /// <summary>
    /// Gets the device's frequency of each frame, oldest first (NaN where it had none).
    /// </summary>
    public IEnumerable<double> Frequency => m_frequency;

    /// <summary>
    /// Gets the label of the device.
    /// </summary>
    public string Name => Measurements.DeviceLabel;

    public double LastDeltaFrequency { get; set; }

    public double[]? LastAngleDifferences { get; set; }

    public bool IsFrequencyIslanding { get; set; }

    public bool IsAngleIslanding { get; set; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Takes this device's voltage angle, magnitude and frequency from a frame: the first voltage phasor
    /// whose magnitude is in range, and the first frequency in range; NaN where there is none.
    /// </summary>
    public void AddMeasurements(IDictionary<MeasurementKey, IMeasurement> measurements, Ticks timestamp)
    {
        double angle = double.NaN;
        m_voltage = double.NaN;

        for (int i = 0; i < Measurements.VoltageMagnitude.Length && double.IsNaN(m_voltage); i++)
        {
            if (measurements.TryGetValue(Measurements.VoltageMagnitude[i], out IMeasurement? magnitude) && measurements.TryGetValue(Measurements.VoltageAngle[i], out IMeasurement? voltageAngle) &&
                magnitude.AdjustedValue >= MinVoltage && magnitude.AdjustedValue <= MaxVoltage)
            {
                m_voltage = magnitude.AdjustedValue;
                angle = voltageAngle.AdjustedValue;
            }
        }

        double frequency = Measurements.Frequencies
            .Select(key => measurements.TryGetValue(key, out IMeasurement? measurement) ? measurement.AdjustedValue : double.NaN)
            .FirstOrDefault(value => value >= MinFrequency && value <= MaxFrequency, double.NaN);

        m_frequency.Add(frequency);
        m_angle.Add(angle);
    }

    /// <summary>
    /// Checks whether this device still holds with the reference.
    /// </summary>
    /// <param name="referenceFrequencies">Reference frequency of each frame, oldest first, lined up with <see cref="Frequency"/>.</param>
    /// <param name="pmus">Devices to compare voltage angles with.</param>
    /// <param name="angleDifferences">When given, receives the change of angle difference to each device of <paramref name="pmus"/>, by position.</param>
    /// <param name="deltaFrequency">Frequency difference to the reference in the last frame.</param>
    /// <param name="freqCompliance">False once the frequency difference has exceeded its threshold for longer than its time.</param>
    /// <param name="angleCompliance">False once the change of angle difference has exceeded its threshold for longer than its time.</param>
    /// <returns>False when the device has no usable data in the last frame.</returns>
    public bool ComputeIsland(double[] referenceFrequencies, IEnumerable<IslandingPMU> pmus, double[]? angleDifferences, out double deltaFrequency, out bool freqCompliance, out bool angleCompliance)
    {
        double[] frequencies = m_frequency.ToArray();
        int count = Math.Min(frequencies.Length, referenceFrequencies.Length);

        deltaFrequency = count > 0 ? frequencies[^1] - referenceFrequencies[^1] : double.NaN;
        freqCompliance = true;
        angleCompliance = true;

        if (count == 0 || double.IsNaN(deltaFrequency) || double.IsNaN(m_voltage))
            return false;

        // Frames at the end, most recent first, whose frequency differs from the reference by more than the threshold
        int exceeded = Enumerable.Range(1, count).TakeWhile(back => Math.Abs(frequencies[^back] - referenceFrequencies[^back]) > DeltaFrequencyThreshold).Count();
        freqCompliance = exceeded <= m_frequencyThresholdFrames;

        // Change over the time span of the angle difference to each other device, for each of the last frames
        double[] angles = m_angle.ToArray();
        IslandingPMU[] others = pmus.Where(pmu => pmu != this).ToArray();
        int frames = Math.Min(angles.Length - m_angleSpanFrames, m_angleThresholdFrames + 1);

        if (others.Length == 0 || frames <= m_angleThresholdFrames)
            return true;

        double[][] changes = others.Select(pmu =>
        {
            double[] otherAngles = pmu.m_angle.ToArray();
            double Difference(int back) => back > otherAngles.Length ? double.NaN : Wrap(angles[^back] - otherAngles[^back]);
            return Enumerable.Range(1, frames).Select(back => Math.Abs(Wrap(Difference(back) - Difference(back + m_angleSpanFrames)))).ToArray();
        }).ToArray();

        if (angleDifferences is not null)
        {
            List<IslandingPMU> all = pmus.ToList();

            for (int i = 0; i < others.Length; i++)
                angleDifferences[all.IndexOf(others[i])] = changes[i][0];
        }

        // Lost when the typical change, the median over the other devices, stays above the threshold
        angleCompliance = !Enumerable.Range(0, frames).All(back => changes.Select(change => change[back]).Where(change => !double.IsNaN(change)).DefaultIfEmpty(0.0D).Median().First() > DeltaPhaseThreshold);

        return true;
    }

    private static double Wrap(double degrees) => degrees - 360.0D * Math.Round(degrees / 360.0D);

    #endregion
}
